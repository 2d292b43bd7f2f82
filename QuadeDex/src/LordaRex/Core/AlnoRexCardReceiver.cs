/*
 * Serves a card-upload protocol made of HTTP requests that carry SOAP messages, fed one TCP chunk
 * at a time through ReceiveHTTPInput. A state machine collects the request headers. It then routes
 * short SOAP bodies to ReceivedSOAPRequest, which handles StartSession, GetPhotoStatus and
 * MarkLastPhotoInRoll, and routes multipart upload bodies to ReceivedUploadData, which spools a
 * tar file to disk. The calls must come in order: StartSession stores the MAC address and a server
 * nonce, and GetPhotoStatus checks a credential derived from them, records the file name, size and
 * signature, and opens a database record. The upload is then spooled until the stated size is
 * reached, and FinishedReceivingUpload verifies the digest, extracts the file and moves it into
 * the media folders. Replies are built as strings and leave through SendOutputEvent. One instance
 * holds all per-transfer state in fields, so mCurrentTcpClient lets only one client drive it at a
 * time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Timers;
using System.Xml;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Tar;
using LordaRex.Core;
using NordaTor.Data;
using AlnoRexCloud.Data;
using AlnoRexCloud.Utilities;
using QuadeDex.Data;
using QuadeDex.Utilities;
using Logger;
using NordaTor.Utilities;

namespace LordaRex.Core
{
    public class AlnoRexCardReceiver
    {
        #region Public Constants
        /// <summary>
        /// Bit values 1, 2, 4 and 8, OR-ed together in the flags field that GetPhotoStatus reads
        /// and in the Flags stored on the upload record.
        /// </summary>
        public const Int32 ALNOREX_UPLOAD_FLAG_SELECTED_ITEM = (1<<0);
        /// <summary>
        /// The three DELIVER bits are masked together as one group both in GetPhotoStatus and in
        /// FinishedReceivingUpload; the SELECTED_ITEM bit is outside that mask.
        /// </summary>
        public const Int32 ALNOREX_UPLOAD_FLAG_DELIVER_ONLINE = (1<<1);
        public const Int32 ALNOREX_UPLOAD_FLAG_DELIVER_DESKTOP = (1<<2);
        public const Int32 ALNOREX_UPLOAD_FLAG_DELIVER_ALNOREX_VIEW = (1<<3);
        #endregion
        #region Private Constants

        /// <summary>
        /// Tested against the productfeatures value in StartSession; for example 3 &amp; 2 = 2 sets
        /// IsMobiPro, while 1 &amp; 2 = 0 clears it.
        /// </summary>
        private const int ALNOREX_BOARD_FEATURE_RAW = (1 << 1);

        /// <summary>
        /// Line terminator for headers; two in a row mark the end of a header block, both for the
        /// request and for each multipart part.
        /// </summary>
        private const string EOM                                = "\r\n";

        /// <summary>
        /// Compared for exact equality with the path from the POST request line; this one sends the
        /// request to the single-body SOAP state.
        /// </summary>
        private const string HTTP_POST_NONUPLOAD                = "/api/soap/eyefilm/v1";
        /// <summary>
        /// A POST to this path, or any POST without a usable Content-Length, is handled as a
        /// multipart upload and spooled to disk.
        /// </summary>
        private const string HTTP_POST_UPLOAD                   = "/api/soap/eyefilm/v1/upload";

        private const string XML_DOC                            = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>";
        private const string SOAP_ENVELOPE_BEGIN	            = "<SOAP-ENV:Envelope xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\">";
	    private const string SOAP_ENVELOPE_END		            = "</SOAP-ENV:Envelope>";
	    /// <summary>
	    /// {0} takes the operation name, which also builds the element name such as
	    /// StartSessionResponse, and {1} takes the inner XML of the reply.
	    /// </summary>
	    private const string SOAP_BODY_RESPONSE_FORMAT          = "<SOAP-ENV:Body><{0}Response xmlns=\"AlnoRex/SOAP/EyeFilmService\">{1}</{0}Response></SOAP-ENV:Body>";
	    /// <summary>
	    /// {0} takes the numeric fault code used in this class (2 for bad parameters or duplicate
	    /// client, 3 for expiry, 4 for a changed MAC, 5 for a wrong credential) and {1} the reason
	    /// text.
	    /// </summary>
	    private const string SOAP_BODY_FAULT                    = "<SOAP-ENV:Body><SOAP-ENV:Fault><SOAP-ENV:Code><SOAP-ENV:Value>{0}</SOAP-ENV:Value></SOAP-ENV:Code><SOAP-ENV:Reason><SOAP-ENV:Text xml:lang=\"en-US\">{1}</SOAP-ENV:Text></SOAP-ENV:Reason></SOAP-ENV:Fault></SOAP-ENV:Body>";

        private const string HTTP_CONNECTION_CLOSE_HEADER       = "Connection: Close\r\n";
        /// <summary>
        /// Chosen by CreateResponseHeaders only when the request's Connection header exists and
        /// does not contain "close".
        /// </summary>
        private const string HTTP_CONNECTION_KEEP_ALIVE_HEADER  = "Connection: Keep-Alive\r\nKeep-Alive: timeout=300, max=10\r\n";
        private const string HTTP_CONTENT_TYPE_HEADER           = "Content-Type: text/xml; charset=\"utf-8\"\r\n";
        
        private const string HTTP_RESPONSE_200                  = "HTTP/1.1 200 OK\r\n";

        /// <summary>
        /// ReceivedUploadData accepts a boundary as the start of the file part only when this exact
        /// header line follows it directly.
        /// </summary>
        private const string HTTP_MULTIPART_FILENAME_HEADER     = "Content-Disposition: form-data; name=\"FILENAME\"";
        /// <summary>
        /// Marks the part that holds the 32-character integrity digest, which ReceivedUploadData
        /// cuts out of the spooled data.
        /// </summary>
        private const string HTTP_MULTIPART_INTEGRITYDIGEST_HEADER = "Content-Disposition: form-data; name=\"INTEGRITYDIGEST\"";
        #endregion

        #region Private Variables
        /// <summary>
        /// Shared by all instances; it supplies the random bytes of each server nonce made in
        /// StartSession.
        /// </summary>
        private static RNGCryptoServiceProvider rngCsp          = new RNGCryptoServiceProvider();
        private static AsyncTcpServer mServer                   = null;
        #endregion

        #region Private Instance Variables
        private System.Windows.Media.Imaging.BitmapImage defaultPhotoThumb = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Assets/jpegthumbnail.jpg", UriKind.Relative));

        /// <summary>
        /// IDLE is never left as is: on the next chunk the IDLE case clears per-request fields and
        /// moves straight to RECEIVING_HEADERS.
        /// </summary>
        private HTTPREQUESTSTATUS mHttpRequestStatus            = HTTPREQUESTSTATUS.HTTP_REQUEST_STATE_IDLE;
        /// <summary>
        /// Index in mHttpInputBuffer from which the search for the blank line that ends the headers
        /// starts.
        /// </summary>
        private int mHttpInputOffset                            = 0;
        /// <summary>
        /// Holds -1 when the header is missing, unparsable or zero; RECEIVING_BODY compares the
        /// buffered byte count against it.
        /// </summary>
        private int mHttpContentLength                          = 0;
        private int mHttpContentReceived                        = 0;
        /// <summary>
        /// Holds header bytes and, for single-body requests, the SOAP body; outside the multipart
        /// state a chunk that would bring it to 32768 bytes or more is dropped.
        /// </summary>
        private ArrayList mHttpInputBuffer                      = new ArrayList();
        /// <summary>
        /// Holds the request headers, the request line under the key POST or GET, and values set
        /// here such as Connection and X-Client-Addr that shape the reply.
        /// </summary>
        private Dictionary<string, string> mHttpHeads           = new Dictionary<string, string>();

        /// <summary>
        /// Filled by the SOAP handlers and sent by ReceivedSOAPRequest once the handler returns.
        /// </summary>
        private string mHttpOutputBuffer                        = String.Empty;

        /// <summary>
        /// Collects upload bytes while the start of the file part, or later the digest part, has
        /// not yet been found; while it is non-empty nothing from it reaches the spool file.
        /// </summary>
        private ArrayList mMutipartBuffer                       = new ArrayList();
        private String mMultipartBoundaryString                 = string.Empty;
        /// <summary>
        /// Offset in mMutipartBuffer of the first file byte; -1 (set by Reset and the IDLE case)
        /// means the file part has not been located yet.
        /// </summary>
        private Int32 mMultipartFormFileOffset                  = 0;

        // Credentials negotiated during "StartSession":
        private string mMACAddress                              = String.Empty;
        /// <summary>
        /// Encoded server nonce made in StartSession and decoded again in GetPhotoStatus to
        /// recompute the credential.
        /// </summary>
        private string mOutSNonce                               = String.Empty;

        // Information obtained during "GetPhotoStatus":
        private String mInFileName                              = String.Empty;
        /// <summary>
        /// Size announced by GetPhotoStatus; ReceivedUploadData finishes the upload once
        /// mSpoolFileOffset reaches it.
        /// </summary>
        private int mFileSize                                   = 0;
        /// <summary>
        /// Must be exactly 32 characters; it names the spool file and is the key for finding an
        /// earlier upload record.
        /// </summary>
        private String mInFileSignature                         = String.Empty;
        /// <summary>
        /// Only its DELIVER bits matter later: when none is set, FinishedReceivingUpload reports
        /// success without checking or extracting the spool file.
        /// </summary>
        private Int32 mInFlags                                  = 0;

        // Information obtained from spooled tar-file:
        private bool isMobProCard                               = false;
        /// <summary>
        /// Cut out of the multipart data and compared with ComputeSpoolFileDigest of the finished
        /// spool file.
        /// </summary>
        private String mInIntegrityDigest                       = String.Empty;
        /// <summary>
        /// Set for names that do not end in .jpg; Reset and the IDLE case clear it again.
        /// </summary>
        private bool bThumbnailExtractionAttempted              = false;
        private Int32 mTransferMode                             = 0;
        /// <summary>
        /// Decoded into 16 bytes and mixed into both credential hashes; StartSession reloads it
        /// from the settings.
        /// </summary>
        private string mUploadKey                               = String.Empty;

        // Information about the spooled tar-file:
        private Int32 mExpectedUploadLength                     = 0;
        /// <summary>
        /// Bytes appended to the spool file so far; it drives progress and the completion check,
        /// and GetPhotoStatus resets it to 0.
        /// </summary>
        private Int64 mSpoolFileOffset                          = 0;
        /// <summary>
        /// Path of the spool file under the incoming folder for the card's MAC address; new chunks
        /// are appended to it.
        /// </summary>
        private String mSpoolFileName                           = String.Empty;

        // AlnoRexCardUpload is an ISModel reference to a row in AlnoRexCardUploads. 
        private AlnoRexCardUpload mCardUpload                     = null;

        /// <summary>
        /// One MD5 context is shared by the credential checks and by ComputeSpoolFileDigest; each
        /// use begins with MD5Init, so these computations must not run at the same time on one
        /// instance.
        /// </summary>
        private CustomMD5 mCustomMD5                            = new CustomMD5();

        /// <summary>
        /// Filled by ExifDataFromSpoolFile; when present, DeliverPhoto takes the photo date from
        /// it.
        /// </summary>
        private AlnoRexCloud.Utilities.ExifData mExifData         = null;

        private int mDelegateProgressId = 0;
        private long mLastProgressUpdateTime;

        private string mAppName = String.Empty;


        /// <summary>
        /// Clients registered through AddTcpClient; the list is locked because adding and removing
        /// may happen on different threads.
        /// </summary>
        private List<System.Net.Sockets.TcpClient> mTcpClients = new List<TcpClient>();
        /// <summary>
        /// Measures 5 seconds of inactivity after the last accepted chunk, and drops the current
        /// client if no chunk is being processed when it elapses.
        /// </summary>
        private System.Timers.Timer mTranferExpireTimer         = new System.Timers.Timer();
        #endregion

        #region public property
        /// <summary>
        /// The client that currently owns this receiver; it is set by the first accepted chunk and
        /// cleared on completion, error, expiry or removal.
        /// </summary>
        public TcpClient CurrentTcpClient {
            get { return mCurrentTcpClient; }
            set { mCurrentTcpClient = value; }
        }
        private TcpClient mCurrentTcpClient = null;

        /// <summary>
        /// When not empty, it is sent as the Server header of every reply.
        /// </summary>
        public string AppName
        {
            get { return mAppName; }
            set { mAppName = value; }
        }
        #endregion

        #region Constructor
        /// <summary>
        /// Makes sure the upload database is ready before any request can create or look up upload
        /// records, and wires the inactivity timer.
        /// </summary>
        public AlnoRexCardReceiver()
        {
            // Make sure the database is initialized.
            AlnoRexCardUploadManager.Instance.Init();

            mTranferExpireTimer.Interval = 5000;
            // Removing the handler before adding it keeps exactly one subscription on the timer.
            mTranferExpireTimer.Elapsed -= new ElapsedEventHandler(mTranferExpireTimer_Elapsed);
            mTranferExpireTimer.Elapsed += new ElapsedEventHandler(mTranferExpireTimer_Elapsed);
        }
        #endregion

        #region Public Functions

        public void AddTcpClient(TcpClient client)
        {
            if (client == null)
                return;

            lock (mTcpClients)
            {
                Logger.LogHelper.Instance.LogInfo("Add TcpClient " + client.Client.RemoteEndPoint.ToString());
                mTcpClients.Add(client);
            }   
        }

        /// <summary>
        /// If the removed client owns the receiver, the state returns to IDLE and the per-request
        /// buffers are reset, so the next client starts parsing from a clean state.
        /// </summary>
        public void RemoveTcpClient(TcpClient client) 
        {
            if (client == null)
                return;

            lock(mTcpClients) 
            {
                Logger.LogHelper.Instance.LogInfo("Remove TcpClient " + client.Client.RemoteEndPoint.ToString());
                mTcpClients.Remove(client);

                if (mCurrentTcpClient == client)
                {
                    Logger.LogHelper.Instance.LogInfo("Remove current TcpClient ");
                    mHttpRequestStatus = HTTPREQUESTSTATUS.HTTP_REQUEST_STATE_IDLE;
                    mCurrentTcpClient = null;
                    Reset();
                }
            }
        }

        /// <summary>
        /// Stopping before starting restarts the countdown, so the 5 seconds count from the latest
        /// chunk.
        /// </summary>
        private void StartExpireTimer()
        {
            StopExpireTimer();
            mTranferExpireTimer.Start();

        }

        private void StopExpireTimer()
        {
            mTranferExpireTimer.Stop();
        }

        /// <summary>
        /// Runs on a timer thread. bTransferData is true while ReceiveHTTPInput is inside a chunk,
        /// so expiry never cuts into a chunk being processed; the client gets fault 3 and is
        /// removed. The timer keeps firing every 5 seconds (AutoReset stays at its default), but
        /// does nothing while no client is current.
        /// </summary>
        private void mTranferExpireTimer_Elapsed(object sender, ElapsedEventArgs e) 
        {
            if (mCurrentTcpClient != null && !bTransferData)
            {
                ResponseFailed(mCurrentTcpClient, string.Format(SOAP_BODY_FAULT, 3, "Tcpclient expire"));
                RemoveTcpClient(mCurrentTcpClient);
            }
        }

        /// <summary>
        /// Drops the current client and resets parsing whichever client or error code is reported.
        /// </summary>
        public void TCPClientError(TcpClient tcpClient, int errorCode)
        {
            mHttpRequestStatus = HTTPREQUESTSTATUS.HTTP_REQUEST_STATE_IDLE;
            mCurrentTcpClient = null;
            Reset();
        }

        /// <summary>
        /// Sends a fault reply at once instead of storing it in mHttpOutputBuffer; Connection is
        /// forced to Close so the reply tells the client to close.
        /// </summary>
        private void ResponseFailed(TcpClient tcpClient, string reason){
			string soapResponse	    = string.Empty;
			soapResponse			+= XML_DOC;
			soapResponse			+= SOAP_ENVELOPE_BEGIN;
			soapResponse			+= reason;
            // Has to happen before CreateResponseHeaders, which reads the Connection entry to
            // choose the close header.
            SetHeaderValue("Connection", "Close");

			soapResponse			+= SOAP_ENVELOPE_END;
			
			String responseContent	= string.Empty;
			// Content-Length is the character count of the SOAP string.
			responseContent			+= CreateResponseHeaders(soapResponse.Length);
			responseContent			+= soapResponse;
            PostOutPut(tcpClient, responseContent);
        }

        /// <summary>
        /// When no handler is attached to SendOutputEvent, the reply is discarded without error.
        /// </summary>
        private void PostOutPut(TcpClient tcpClient, string response)
        {
            if (SendOutputEvent != null)
                SendOutputEvent.Invoke(tcpClient, response);
        }

        public delegate void SendOutputEventHandler(TcpClient tcpclient, string data);
        public event SendOutputEventHandler SendOutputEvent;

        /// <summary>
        /// Clears the same per-request fields as the IDLE case and also empties mHttpInputBuffer;
        /// the IDLE case keeps that buffer because it already holds the chunk that starts the new
        /// request.
        /// </summary>
        private void Reset()
        {
            mHttpInputBuffer.Clear();
            mHttpInputOffset = 0;
            mHttpContentLength = -1;
            mHttpContentReceived = 0;
            mMultipartBoundaryString = string.Empty;
            bThumbnailExtractionAttempted = false;
            mHttpHeads.Clear();
            mMutipartBuffer.Clear();
            mHttpOutputBuffer = string.Empty;
            mMultipartFormFileOffset = -1;
            mExifData = null;
        }

        /// <summary>
        /// Feeds one chunk into the state machine. The loop moves through states with continue
        /// within the same call, so one chunk can finish the headers and also reach body handling,
        /// and it returns as soon as more data is needed. The return value is always an empty
        /// string; replies leave through SendOutputEvent.
        /// </summary>
        public string ReceiveHTTPInput(TcpClient tcpClient, byte[] receiveData)
        {
            int receiveLength = receiveData.Length;
            String response = String.Empty;

            // An empty chunk changes nothing and does not restart the inactivity timer.
            if (receiveData.Length == 0)
            {
                return string.Empty;
            }
            // A second client is refused with fault 2 while another owns the receiver; the owner's
            // state is left untouched.
            if (mCurrentTcpClient != null && tcpClient != mCurrentTcpClient)
            {
                ResponseFailed(tcpClient, string.Format(SOAP_BODY_FAULT, 2, "Duplicate Tcpclient"));
                return "";
            }

            mCurrentTcpClient = tcpClient;
            // Every return path after this line clears the flag again, so the expiry handler only
            // sees it as true mid-chunk.
            bTransferData = true;

            // In the multipart state chunks go straight to ReceivedUploadData, so the 32768-byte
            // limit applies only to headers and single SOAP bodies; for example 30000 buffered
            // plus 3000 arriving gives 33000, and the chunk is dropped with a log entry.
            if (mHttpRequestStatus != HTTPREQUESTSTATUS.HTTP_REQUEST_STATE_RECEIVING_BODY_MULTIPART)
            {
                if ((mHttpInputBuffer.Count + receiveLength) >= 32768)
                {
                    Logger.LogHelper.Instance.LogInfo("HTTP input buffer overflow before the end of headers");
                    bTransferData = false;
                    return response;
                }
                mHttpInputBuffer.AddRange(receiveData);
            }

            // Restarted for each accepted chunk, including chunks that only extend the headers.
            StartExpireTimer();

            while (true)
            {
                switch (mHttpRequestStatus){
				    case HTTPREQUESTSTATUS.HTTP_REQUEST_STATE_RECEIVING_HEADERS:
                        {
                            // The whole buffer is decoded again on each chunk, so string offsets
                            // match buffer offsets only while each byte maps to one character.
                            string httpHeadString = System.Text.Encoding.Default.GetString((byte[])mHttpInputBuffer.ToArray(typeof(byte)));

                            Logger.LogHelper.Instance.LogDebug("HTTP_REQUEST_STATE_RECEIVING_HEADERS =");
                            Logger.LogHelper.Instance.LogDebug(httpHeadString);
                            Int32 existingHTTPInputBufferLength = mHttpInputBuffer.Count - mHttpInputOffset;
                            // Searches only the part of the buffer from mHttpInputOffset to the
                            // end.
                            int eomOffset = httpHeadString.IndexOf(EOM + EOM, mHttpInputOffset, existingHTTPInputBufferLength);
                            // Moves the search start back near the end of what has been searched,
                            // so that a blank line split across two chunks is still found on the
                            // next call.
                            mHttpInputOffset += (receiveLength - 3);

                            // No end of headers yet: keep the bytes and wait for the next chunk.
                            if (eomOffset == -1)
                            {
                                bTransferData = false;
                                return response;
                            }

                            // treat HTTPheads:
                            ExtractHeaderFromString(httpHeadString.Substring(0, eomOffset));
                            // Stores the peer address in the header dictionary under
                            // X-Client-Addr.
                            if (mCurrentTcpClient != null)
                            {
                                IPEndPoint ip = (IPEndPoint)mCurrentTcpClient.Client.RemoteEndPoint;
                                SetHeaderValue("X-Client-Addr", ip.Address.ToString());
                            }

                            // trim off the headers:
                            int headLength = eomOffset + EOM.Length * 2;

                            mHttpInputBuffer.RemoveRange(0, headLength);
                            // From here on receiveLength counts the body bytes that arrived in the
                            // same chunks as the headers.
                            receiveLength = mHttpInputBuffer.Count;
                            try
                            {
                                // A missing header throws KeyNotFoundException and ends in the
                                // catch; both that case and "0" become -1.
                                mHttpContentLength = Convert.ToInt32(mHttpHeads["Content-Length"]);
                                if (mHttpContentLength == 0) mHttpContentLength = -1;
                            }
                            catch
                            {
                                mHttpContentLength = -1;
                            }

                            // GET gets no reply; going back to IDLE makes the next chunk start a
                            // new request.
                            if (mHttpHeads.ContainsKey("GET"))
                            {
                                mHttpRequestStatus = HTTPREQUESTSTATUS.HTTP_REQUEST_STATE_IDLE;
                                bTransferData = false;
                                return string.Empty;
                            }
                            else if (mHttpHeads.ContainsKey("POST"))
                            {
                                // Taken for the upload path, and also for any POST whose
                                // Content-Length is missing or zero.
                                if (mHttpHeads["POST"].Equals(HTTP_POST_UPLOAD) || mHttpContentLength < 0)
                                {
                                    try
                                    {
                                        if (mHttpHeads.ContainsKey("Content-Type"))
                                        {
                                            string contentType = mHttpHeads["Content-Type"];

                                            int boundaryOffset = contentType.IndexOf("boundary=");
                                            if (boundaryOffset >= 0)
                                            {
                                                // Takes everything after "boundary=", so
                                                // "multipart/form-data; boundary=abc" gives "abc";
                                                // the value is used as is, quotes included.
                                                mMultipartBoundaryString = contentType.Substring(boundaryOffset + 9);
                                            }
                                        }

                                        mHttpRequestStatus = HTTPREQUESTSTATUS.HTTP_REQUEST_STATE_RECEIVING_BODY_MULTIPART;

                                        // Body bytes already buffered are moved into
                                        // mMutipartBuffer and receiveLength is set to 0, so the
                                        // multipart case that runs next does not append them a
                                        // second time.
                                        if (receiveLength > 0)
                                        {
                                            mMutipartBuffer.AddRange(mHttpInputBuffer);
                                            mHttpContentReceived += receiveLength;
                                            receiveLength = 0;
                                        }
                                        else
                                        {
                                            bTransferData = false;
                                            return response;
                                        }
                                        // Goes on in this call so that the multipart case scans
                                        // the bytes just moved.
                                        continue;
                                    }
                                    catch (System.Exception)
                                    {
                                        continue;
                                    }
                                }
                                else if (mHttpHeads["POST"].Equals(HTTP_POST_NONUPLOAD))
                                {
                                    mHttpRequestStatus = HTTPREQUESTSTATUS.HTTP_REQUEST_STATE_RECEIVING_BODY;
                                }
                                else // unrecognized POST
                                {
                                    // No case leaves DRAINING; only RemoveTcpClient or
                                    // TCPClientError return the receiver to IDLE, so later chunks
                                    // are buffered up to the limit and ignored.
                                    mHttpRequestStatus = HTTPREQUESTSTATUS.HTTP_REQUEST_STATE_DRAINING;
                                }
                            }
                            else     // unrecognized verb
                            {
                                mHttpRequestStatus = HTTPREQUESTSTATUS.HTTP_REQUEST_STATE_DRAINING;
                            }
                        }
                        continue;

                    // The body is complete once the buffer holds Content-Length bytes; for example
                    // with Content-Length 400, a first 250 bytes wait and a further 150 reach 400
                    // and dispatch the request.
                    case HTTPREQUESTSTATUS.HTTP_REQUEST_STATE_RECEIVING_BODY:
                        mHttpContentReceived += receiveLength;

                        if (mHttpInputBuffer.Count >= mHttpContentLength)
                        {
                            response = ReceivedSOAPRequest(tcpClient);
                            mHttpRequestStatus = HTTPREQUESTSTATUS.HTTP_REQUEST_STATE_IDLE;
                            // Emptied so that the next request's headers start at offset 0.
                            mHttpInputBuffer.Clear();
                        }
                        bTransferData = false;
                        return response;

                    case HTTPREQUESTSTATUS.HTTP_REQUEST_STATE_RECEIVING_BODY_MULTIPART:
                        mHttpContentReceived += receiveLength;

                        // A length of 0 here means the body bytes were moved into mMutipartBuffer
                        // during header parsing, so an empty array is passed instead of the chunk
                        // that is already counted.
                        if (receiveLength <= 0)
                        {
                            receiveData = new byte[0];
                        }
                        response = ReceivedUploadData(receiveData, receiveData.Length);
                        bTransferData = false;
                        return response;

				    // Resets per-request fields but keeps mHttpInputBuffer, which already holds
				    // the chunk that begins this request, then goes on in the same call to parse
				    // headers.
				    case HTTPREQUESTSTATUS.HTTP_REQUEST_STATE_IDLE:
                        mHttpInputOffset = 0;
		                mHttpContentLength = -1;
		                mHttpContentReceived = 0;
                        mMultipartBoundaryString = string.Empty;
                        bThumbnailExtractionAttempted = false;
                        mHttpHeads.Clear();
		                mMutipartBuffer.Clear();
		                mHttpOutputBuffer = string.Empty;
		                mMultipartFormFileOffset = -1;
                        mExifData = null;
                        mHttpRequestStatus = HTTPREQUESTSTATUS.HTTP_REQUEST_STATE_RECEIVING_HEADERS;
                        continue;
                    
                    // The chunk was already added to the buffer above and is not looked at
                    // further.
                    case HTTPREQUESTSTATUS.HTTP_REQUEST_STATE_DRAINING:
                        bTransferData = false;
                        return response;

                    default:
                        continue;
                }
            }
        }

        /// <summary>
        /// Looks for the first blank line in mMutipartBuffer, parses the text before it as header
        /// lines into mHttpHeads and removes everything up to and including the blank line. When no
        /// blank line is found, the buffer is left unchanged.
        /// </summary>
        private void ReceivedUploadHeader() 
        {
            string dataString = ConvertBytesArray2String(mMutipartBuffer);

            int eomOffset = dataString.IndexOf(EOM + EOM); 
            if (eomOffset == -1)
            {
                return;
            }

            // treat HTTPheads:
            ExtractHeaderFromString(dataString.Substring(0, eomOffset));
            if (mCurrentTcpClient != null)
            {
                IPEndPoint ip = (IPEndPoint)mCurrentTcpClient.Client.RemoteEndPoint;
                SetHeaderValue("X-Client-Addr", ip.Address.ToString());
            }

            // trim off the headers:
            int headLength = eomOffset + EOM.Length * 2;

            mMutipartBuffer.RemoveRange(0, headLength);
        }

        /// <summary>
        /// Takes the operation from the SOAPAction header, parses the buffered body as XML and
        /// calls the matching handler, which writes its reply to mHttpOutputBuffer; that buffer is
        /// then posted. With no SOAPAction header no operation matches, and the buffer cleared by
        /// the IDLE case is posted.
        /// </summary>
        private string ReceivedSOAPRequest(TcpClient tcpClient) 
        {
            string operation = string.Empty;
            XmlDocument xmlDocument = null;
            if (mHttpHeads.ContainsKey("SOAPAction")) 
            {
                operation = mHttpHeads["SOAPAction"];
                xmlDocument = new XmlDocument();

                Byte[] inputBuffer = (Byte[])mHttpInputBuffer.ToArray(typeof(byte));
                string inputXmlString = System.Text.Encoding.Default.GetString(inputBuffer);

                try
                {
                    xmlDocument.LoadXml(inputXmlString);
                }
                catch {
                    // A body that is not valid XML gets fault 2 at once, and no handler runs.
                    ResponseFailed(tcpClient, String.Format(SOAP_BODY_FAULT, 2, "Missing or invalid parameters"));
                    return string.Empty;
                }

            }

            // Matching on a substring lets the SOAPAction value keep its surrounding quotes or
            // namespace prefix.
            if (operation.Contains("urn:StartSession"))
            {
                ReceivedStartSessionRequest(tcpClient, xmlDocument);
                mHttpInputBuffer.Clear();
            }
            else if (operation.Contains("urn:GetPhotoStatus"))
            {
                ReceivedGetPhotoStatusRequest(xmlDocument);
            }
            else if (operation.Contains("MarkLastPhotoInRoll"))
            {
                ReceivedMarkLastPhotoInRoll();
            }
            else
            {
                Logger.LogHelper.Instance.LogInfo("Unknown SOAP request " + operation);
            }

            PostOutPut(tcpClient, mHttpOutputBuffer);
            return string.Empty;
        }

        /// <summary>
        /// Always answers with fault 2 "Last Photo" and a Connection: Close reply, stored in
        /// mHttpOutputBuffer for the caller to post.
        /// </summary>
        private void ReceivedMarkLastPhotoInRoll()
        {
            string soapResponse = string.Empty;


            // (MOBI is also returning "500 Missing or invalid parameters". Possibly because the device is unable to handle
            // this message or in LAN_Only mode.)
            soapResponse += XML_DOC;
            soapResponse += SOAP_ENVELOPE_BEGIN;
            soapResponse += String.Format(SOAP_BODY_FAULT, 2, "Last Photo");
            SetHeaderValue("Connection", "Close");

            soapResponse += SOAP_ENVELOPE_END;

            String responseContent = String.Empty;
            responseContent += CreateResponseHeaders(soapResponse.Length);
            responseContent += soapResponse;
            
            mHttpOutputBuffer = responseContent;
        }

        /// <summary>
        /// Checks that the reported MAC address matches the configured one and that cnonce has 32
        /// characters, then returns a credential proving knowledge of the upload key, a new server
        /// nonce and the transfer mode. A failed check gives fault 2 with Connection: Close.
        /// </summary>
        private void ReceivedStartSessionRequest(TcpClient tcpClient, XmlDocument xmlDocument)
        {
            string cNonce = null;
            string soapBody = string.Empty;
		    soapBody += XML_DOC;
		    soapBody += SOAP_ENVELOPE_BEGIN;

            XmlNode root = xmlDocument.DocumentElement;

            XmlNode node = GetXmlNode(root, "macaddress");
            if (node != null)
            {
                mMACAddress = node.InnerText;
                // The card's value is normalized to a dash-separated form before it is compared; a
                // mismatch sets mMACAddress to null, which also makes the next GetPhotoStatus fail
                // its MAC check.
                if (SettingDataManager.Instance.MACAddress != QuadeDex.Utilities.Utility.GetMACAddressDelimetedByString(mMACAddress, "-"))
                {
                    mMACAddress = null;
                }
            }

            node = GetXmlNode(root, "cnonce");
            if (node != null)
            {
                cNonce = node.InnerText;
            }

            // The 32-character cnonce must decode to the 16 bytes copied below.
            if (mMACAddress == null || cNonce == null || cNonce.Length != 32)
            {
                soapBody += String.Format(SOAP_BODY_FAULT, 2, "Missing or invalid parameters");
                SetHeaderValue("Connection", "Close");
            }
            else
            {
                node = GetXmlNode(root, "productfeatures");
                if (node != null)
                {
                    // Sets IsMobiPro from bit 2 of the feature mask; a request without the element
                    // clears it.
                    int productFeatures = Convert.ToInt32(node.InnerText);
                    SettingDataManager.Instance.IsMobiPro = (productFeatures & ALNOREX_BOARD_FEATURE_RAW) != 0;
                }
                else{
                    SettingDataManager.Instance.IsMobiPro = false;
                }
                mUploadKey		= SettingDataManager.Instance.UploadKey;
                mTransferMode		= SettingDataManager.Instance.TransferMode;
                long transferTimeStamp = SettingDataManager.Instance.TransferModeTimestamp;

                // Compute the (Byte)credential from the known values:
                //   MACADDRESS, CNONCE, UPLOADKEY
                byte[] cdBytes = new byte[38];
                // Layout of the 38 bytes: MAC address at 0-5, client nonce at 6-21, upload key at
                // 22-37.
                Array.Copy(DataConvertHelper.Decode(mMACAddress), cdBytes, 6); 
                Array.Copy(DataConvertHelper.Decode(cNonce), 0, cdBytes, 6, 16); 
                Array.Copy(DataConvertHelper.Decode(mUploadKey), 0, cdBytes, 22, 16);  

                // The MD5 digest of those 38 bytes is the credential the card can check against
                // its own computation.
                byte[] credentialBytes = new byte[16];
                mCustomMD5.MD5Init();
                mCustomMD5.MD5Update(cdBytes,38);
                mCustomMD5.MD5Final(credentialBytes);

                // convert the credential to encoded character format for later comparison:
                string credentialStr = DataConvertHelper.Encode(credentialBytes, 16);

			    // Create a random SNONCE to be used in negotiating this transaction:
                byte[] snonceBytes = new byte[16];

                // GetNonZeroBytes fills all 16 bytes with random values other than zero.
                rngCsp.GetNonZeroBytes(snonceBytes);

                mOutSNonce = DataConvertHelper.Encode(snonceBytes, 16);

			    // Format the response to return to the client
			    String specialResponse = String.Format("<credential>{0}</credential><snonce>{1}</snonce><transfermode>{2}</transfermode><transfermodetimestamp>{3}</transfermodetimestamp><upsyncallowed>true</upsyncallowed>", credentialStr, mOutSNonce, mTransferMode, transferTimeStamp);
                // The reply also announces the transfer mode and its timestamp from the settings.
                soapBody += String.Format(SOAP_BODY_RESPONSE_FORMAT, "StartSession", specialResponse);
            }

            if (tcpClient != null)
            {
                Logger.LogHelper.Instance.LogInfo("currentTcplient = " + tcpClient.Client.RemoteEndPoint.ToString());
                // The client that opened the session becomes the owner for the following requests.
                mCurrentTcpClient = tcpClient;
            }
            soapBody += SOAP_ENVELOPE_END;

            string response = string.Empty;
	        response += CreateResponseHeaders(soapBody.Length);
	        response += soapBody;
	        // Stored rather than sent; ReceivedSOAPRequest posts it after this method returns.
	        mHttpOutputBuffer = response;
        }

        private string ConvertBytesArray2String(ArrayList arrayList)
        {
            byte[] inputBuffer = (byte[])arrayList.ToArray(typeof(byte));
            // one character a byte, so that the offsets found in the string are offsets in the buffer
            return System.Text.Encoding.GetEncoding(28591).GetString(inputBuffer);
        }
        /// <summary>
        /// Handles upload bytes in three steps. First it buffers until the boundary of the file
        /// part and that part's headers have arrived, then drops everything before the file bytes.
        /// Once the spool plus the current bytes reach the announced size, it buffers until the
        /// digest part is complete, takes the digest and cuts the data before that part's boundary.
        /// Remaining bytes are appended to the spool file, and FinishedReceivingUpload runs once
        /// the size is reached.
        /// </summary>
        private string ReceivedUploadData(byte[] receiveData, int receiveLength) 
        {
            // Check for start of tar content:
            if (mMultipartFormFileOffset < 0)
            {
                // Delimiter line of a part, such as "--abc\r\n" for boundary "abc".
                String keywordFromBoundary = "--" + mMultipartBoundaryString + EOM;
                int position = -1;

                mMutipartBuffer.AddRange(receiveData);
                string dataString = ConvertBytesArray2String(mMutipartBuffer);
                while ((position = dataString.IndexOf(keywordFromBoundary, position + 1)) != -1)
                {
                    bool bMatched = false;

                    // A boundary after the start of the data counts only if CRLF comes right
                    // before it and the FILENAME header right after it, at position + boundary
                    // length + 4; for boundary "abc" at index 10 the header must begin at 17. A
                    // boundary at index 1 makes Substring throw, which the empty catch turns into
                    // no match.
                    if (position > 0)
                    {
                        try
                        {
                            if (dataString.Substring(position - 2, 2).Equals(EOM) && dataString.IndexOf(HTTP_MULTIPART_FILENAME_HEADER, position) == position + mMultipartBoundaryString.Length + 4)
                            {
                                bMatched = true;
                            }
                        }
                        catch { }
                    }
                    else
                    {
                        // A boundary at the very start of the data is accepted without checking
                        // which part it opens.
                        bMatched = true;
                    }
                     
                    if (bMatched)
                    {
                        // File bytes begin right after the blank line that ends the part headers;
                        // if that blank line has not arrived, the offset stays -1 and the scan is
                        // repeated with more data.
                        int partHeadersEnd = dataString.IndexOf(EOM + EOM, position);
                        if (partHeadersEnd != -1)
                        {
                            mMultipartFormFileOffset = partHeadersEnd + 4;
                        }
                        break;
                    }
                }

                if (mMultipartFormFileOffset < 0)
                {
                    // The file part has not started yet; the bytes stay in mMutipartBuffer.
                    return string.Empty;
                }

                Logger.LogHelper.Instance.LogInfo("Located SOAP request in multipart content");

                // Drops the preamble, boundary and part headers so that the buffer starts with
                // file content.
                mMutipartBuffer.RemoveRange(0, mMultipartFormFileOffset);

			    // Expect to receive the rest of the part and the closing boundary:
                mExpectedUploadLength = (int)(mSpoolFileOffset + mHttpContentLength - mMultipartFormFileOffset);

                ReceivedUploadHeader();
                // What is left in the buffer becomes the current chunk, and the buffer is emptied
                // so that the digest check below decides whether buffering continues.
                receiveData = (byte[])mMutipartBuffer.ToArray(typeof(byte));
                receiveLength = receiveData.Length;
                mMutipartBuffer.Clear();
            }

            // Check if Receive a integrity digest?
            if (mSpoolFileOffset + receiveLength >= mFileSize || mMutipartBuffer.Count > 0)
            {
                Logger.LogHelper.Instance.LogInfo(String.Format("mSpoolFileOffset = {0} receiveLength = {1}, total = {2}, mFileSize = {3}", mSpoolFileOffset, receiveLength, mSpoolFileOffset + receiveLength, mFileSize));

                String keywordFromBoundary = "--" + mMultipartBoundaryString + EOM;
                int position = -1;

                mMutipartBuffer.AddRange(receiveData);
                string dataString = ConvertBytesArray2String(mMutipartBuffer);
                while ((position = dataString.IndexOf(keywordFromBoundary, position + 1)) != -1)
                {
                    // As with the file part, the boundary must follow CRLF and be followed
                    // directly by the INTEGRITYDIGEST header.
                    if (dataString.Substring(position - 2, 2).Equals(EOM) && dataString.IndexOf(HTTP_MULTIPART_INTEGRITYDIGEST_HEADER, position) == position + mMultipartBoundaryString.Length + 4)
                    {
                        break;
                    }
                }

                // The digest part has not arrived yet; all held bytes wait in the buffer and
                // nothing is written to the spool file.
                if (position == -1)
                {
                    return string.Empty;
                }

                // Length from the boundary to the digest text: "--", boundary, CRLF, the
                // 54-character header and a blank line; for boundary "abc" that is 2 + 3 + 2 + 54
                // + 4 = 65. This assumes the part has exactly one header line.
                int digestLeadInLength = ("--".Length + mMultipartBoundaryString.Length + EOM.Length + HTTP_MULTIPART_INTEGRITYDIGEST_HEADER.Length + (EOM.Length*2));
                // 32(MD5) 
                if (position + digestLeadInLength + 32 > dataString.Length)
                {
                    return string.Empty;
                }

                
                Logger.LogHelper.Instance.LogInfo("Located integrity digest in multipart content");

                mInIntegrityDigest = dataString.Substring(position + digestLeadInLength, 32);


                // The cut starts at the CRLF before the boundary, because that CRLF belongs to the
                // delimiter and not to the file; the digest part and anything after it are removed
                // as well.
                int integrityDigestOffset = position - EOM.Length;
                int removeLength = dataString.Length - integrityDigestOffset;


                mMutipartBuffer.RemoveRange(integrityDigestOffset, removeLength);

                
                // The remaining bytes are the tail of the file and are written below.
                receiveData = (byte[])mMutipartBuffer.ToArray(typeof(byte));
                receiveLength = receiveData.Length;
                mMutipartBuffer.Clear();
            }

            // Flush new content:
            if (receiveLength > 0)
            {
                using (FileStream fs = File.Open(mSpoolFileName, FileMode.Append, FileAccess.Write))
                {
                    // Progress is reported with the offset as it was before this write.
                    FireMobiCardTransferProgressEvent((int)GetSpoolProgress());
                    fs.Write(receiveData, 0, receiveData.Count());
                    fs.Flush();
                    // The offset advances only after the bytes are flushed, so it always matches
                    // the spool file length.
                    mSpoolFileOffset += receiveLength;                    
                }
            }

            // Completion is based only on the byte count reaching the announced size; without a
            // found digest part the bytes stay buffered and this point is not reached.
            if (mSpoolFileOffset >= mFileSize) {
                Logger.LogHelper.Instance.LogInfo(String.Format("mSpoolFileOffset = {0} mFileSize = {1}", mSpoolFileOffset, mFileSize));
                FinishedReceivingUpload();
            }

            return string.Empty;
        }

        /// <summary>
        /// Reads every field first, then checks in this order: the MAC address (fault 4), the
        /// required parameters (fault 2) and the credential (fault 5). On success it prepares an
        /// empty spool file, finds or creates the upload record and answers with offset 0.
        /// </summary>
        private void ReceivedGetPhotoStatusRequest(XmlDocument xmlDocument) 
        {
            String soapResponse     = string.Empty;
            string credentialString = null;
            Boolean bFault          = false;

            soapResponse		+= XML_DOC;
		    soapResponse		+= SOAP_ENVELOPE_BEGIN;

            XmlNode root = xmlDocument.DocumentElement;

            XmlNode node = GetXmlNode(root, "macaddress");
            // The value must equal, character for character, the MAC string accepted in
            // StartSession; after a failed StartSession mMACAddress is null, CompareTo(null)
            // returns 1, and the request faults.
            if (node == null || node.InnerText.CompareTo(mMACAddress) != 0)
            {
                // ('Card not claimed' for DC).
                bFault = true;
            }

            // Part of the authentication credential must be re-digested in a later request for this transaction:
            node = GetXmlNode(root, "credential");
            if (node != null)
            {
                credentialString = node.InnerText;
            }

            // File to be uploaded:
            node = GetXmlNode(root, "filename");
            if (node != null)
            {
                mInFileName = node.InnerText;
            }

            // Size of entire file to be uploaded:
            node = GetXmlNode(root, "filesize");
            if (node != null)
            {
                mFileSize = Convert.ToInt32(node.InnerText);
            }

            // Internet-standard 64-bit checksum for tar-file:
            node = GetXmlNode(root, "filesignature");
            if (node != null)
            {
                mInFileSignature = node.InnerText;
            }

            // Flags (upload controls):
            node = GetXmlNode(root, "flags");
            if (node != null)
            {
                mInFlags = Convert.ToInt32(node.InnerText);
            }

            if (bFault)
            {
                soapResponse	+= String.Format(SOAP_BODY_FAULT, 4, "Card MAC address changed during authentication");
                SetHeaderValue("Connection", "Close");
                // (This condition is spec'ed but not otherwise referenced in the iOS sample program.)
            }
            else if (mInFileName == string.Empty || mFileSize <= 0 || mInFileSignature == string.Empty || mInFileSignature.Length != 32)
            {
                soapResponse		+= String.Format(SOAP_BODY_FAULT, 2, "Missing or invalid parameters");
                SetHeaderValue("Connection", "Close");
            }
            else
            {
                // Strip Unix eyefilmserver edit: (Though haven't come across the ".tar.tar" in some time.)
                int tarPos = mInFileName.IndexOf(".tar");
                if (tarPos != -1)
                {
                    mInFileName = mInFileName.Substring(0, tarPos);
                }

                // Used to determine if maximal thumbnails need to be extracted (or added).
                if (!mInFileName.ToLower().EndsWith(".jpg"))
                {
                    bThumbnailExtractionAttempted = true;
                }


                // Compute the (Byte)credential from the known values:
                //   MACADDRESS, UPLOADKEY, SNONCE
                byte[] cdBytes = new byte[38];

                Array.Copy(DataConvertHelper.Decode(mMACAddress), cdBytes, 6); 
                Array.Copy(DataConvertHelper.Decode(mUploadKey), 0, cdBytes, 6, 16); 
                Array.Copy(DataConvertHelper.Decode(mOutSNonce), 0, cdBytes, 22, 16); 

                byte[] credentialBytes = new byte[16];
                mCustomMD5.MD5Init();
                mCustomMD5.MD5Update(cdBytes,38);
                mCustomMD5.MD5Final(credentialBytes);

                // convert the credential to encoded character format for later comparison:
                string credential = DataConvertHelper.Encode(credentialBytes, 16);

                // A missing credential element leaves credentialString null, which never equals
                // the computed value and so gives fault 5.
                if (!credential.Equals(credentialString))
                {
                    soapResponse	+= String.Format(SOAP_BODY_FAULT, 5, "Incorrect client credential provided");
                    SetHeaderValue("Connection", "Close");
                }
                else
                {
                    // PhotoLocation will be determine by FileSiganture
                    mSpoolFileName = Path.Combine(DBFolderManager.GetIncomingFolder(mMACAddress), Path.GetFileName(mInFileSignature));

                    // Any spool file left from an earlier attempt is deleted so that appending
                    // starts from an empty file.
                    DBFolderManager.DeleteFile(mSpoolFileName);

                    mSpoolFileOffset	= 0;
                    mCardUpload = AlnoRexCardUploadManager.Instance.CardUploadBySignature(mInFileSignature);
                    if (mCardUpload != null)
                    {
                        // NOTE: The following condition MAY be a spec'ed behavior of some genuine AlnoRex cards. However, at least some
                        // firmware versions resubmit ranges of content unnecessarily, leading to confusion and duplicate listings when
                        // the downloaded card content is later ingested into a media library. It appears that the files sent correctly, so
                        // reprocessing and warning the user about this is not going to fix any underlying issue.
                        Logger.LogHelper.Instance.LogWarn(String.Format("Receiving previously-recorded file \"{0}\" (ID {1}) from {2} for new destinations", mInFileName, mCardUpload.FileID, mMACAddress));

                        //Reset back to the beginning
                        mSpoolFileOffset = 0;
                        DBFolderManager.DeleteFile(mSpoolFileName);

                        // Unmark any flags that are already marked in the database
                        // This fixes a rare bug where some files were not kept locally when using Organize-Online
                        // because the flags were set, but sync online didn't happen.
                        mInFlags = mInFlags &~ (mCardUpload.Flags & (ALNOREX_UPLOAD_FLAG_DELIVER_ONLINE | ALNOREX_UPLOAD_FLAG_DELIVER_DESKTOP | ALNOREX_UPLOAD_FLAG_DELIVER_ALNOREX_VIEW));

                    }
                    else
                    {
                        MediaType mediaType = AlnoRexCloud.Utilities.Utility.GetMediaType(mInFileName);
                        // New records start with both numeric fields 0 and point at the spool
                        // path; media type comes from the file name's extension.
                        mCardUpload = AlnoRexCardUploadManager.Instance.AddCardUpload(mInFileSignature, mMACAddress, mFileSize, mInFileName, 0, 0, mSpoolFileName, (int)mediaType);
                        mSpoolFileOffset = 0;
                        DBFolderManager.DeleteFile(mSpoolFileName);
                        try{
                            Logger.LogHelper.Instance.LogDebug("Create SpoolFile  = " + mSpoolFileName);
                        }catch { }
                    }

                    // The offset reported is always 0, since the spool file was deleted on every
                    // path above, so the card resends the whole file.
                    soapResponse	+= String.Format(SOAP_BODY_RESPONSE_FORMAT,  "GetPhotoStatus", String.Format("<fileid>{0}</fileid><offset>{1}</offset><mode>{2}</mode>", 0, mSpoolFileOffset, 0));
                    FireMobiCardTransferProgressEvent((int)GetSpoolProgress());
                }
            }

		    soapResponse		+= SOAP_ENVELOPE_END;

            string responseContent = string.Empty;
            responseContent += CreateResponseHeaders(soapResponse.Length);
            responseContent += soapResponse;
            mHttpOutputBuffer = responseContent;
        }

#region Finish Uploading

        /// <summary>
        /// When no DELIVER bit is requested, success is reported without checking or extracting.
        /// Otherwise the spool file has to pass the digest check and be extracted before
        /// DeliverPhoto runs. In every case an UploadPhoto reply with success 1 or 0 and
        /// Connection: Close is posted, the receiver returns to IDLE, the client is released, and
        /// the data event reports the result.
        /// </summary>
        private void FinishedReceivingUpload()
        {
            bool deliverSucceeded = false;
            
            if ((mInFlags & (ALNOREX_UPLOAD_FLAG_DELIVER_ONLINE | ALNOREX_UPLOAD_FLAG_DELIVER_DESKTOP | ALNOREX_UPLOAD_FLAG_DELIVER_ALNOREX_VIEW)) == 0)
            {
                deliverSucceeded = true;
            }
            else
            {
                FireMobiCardTransferProgressEvent(100);
                string digestToHex = ComputeSpoolFileDigest(mSpoolFileName);
                if (!mInIntegrityDigest.Equals(digestToHex))
                {
                    Logger.LogHelper.Instance.LogError("Received spool file failed integrity check");
                }
                else
                {
                    Logger.LogHelper.Instance.LogInfo("Received spool file passed integrity check");
                    string unTarFileName = UntarSpoolFileToDirectory(mSpoolFileName, mInFileName, mMACAddress);

                    if (unTarFileName.Length == 0)
                    {
                        Logger.LogHelper.Instance.LogError("Contents could not be extracted from received spool file");
                    }
                    else
                    {
                        Logger.LogHelper.Instance.LogInfo(String.Format("Contents extracted from received spool file"));
                        deliverSucceeded = DeliverPhoto(unTarFileName);

                        if (deliverSucceeded)
                        {
                            // After delivery, the desktop and view bits (4 | 8 = 12) are OR-ed
                            // into the record by markFinisiedUpload; after a failed delivery 0
                            // leaves the stored flags unchanged.
                            mInFlags = ALNOREX_UPLOAD_FLAG_DELIVER_DESKTOP | ALNOREX_UPLOAD_FLAG_DELIVER_ALNOREX_VIEW;
                        }
                        else
                        {
                            mInFlags = 0;
                        }

                        // The record is updated only when extraction succeeded, whether or not
                        // delivery did.
                        markFinisiedUpload();
                    }
                }
            }

            string soapResponse			= string.Empty;

            soapResponse += XML_DOC;
            soapResponse += SOAP_ENVELOPE_BEGIN;

            int success = deliverSucceeded ? 1 : 0;
            string soapResutBuff = String.Format("<success>{0}</success>", success);
            soapResponse += String.Format(SOAP_BODY_RESPONSE_FORMAT, "UploadPhoto", soapResutBuff);

            soapResponse += SOAP_ENVELOPE_END;
            SetHeaderValue("Connection", "Close");

            string responseContent = String.Empty;
            responseContent += CreateResponseHeaders(soapResponse.Length);
            responseContent += soapResponse;

            // Sent directly because this runs inside the upload path, whose return value carries
            // no reply.
            PostOutPut(mCurrentTcpClient, responseContent);

            mHttpRequestStatus = HTTPREQUESTSTATUS.HTTP_REQUEST_STATE_IDLE;
            mHttpInputBuffer.Clear();
            // Releasing the client lets the next connection start a new session without a
            // duplicate-client fault.
            mCurrentTcpClient = null;
            FireMobiCardTranferDataEvent(deliverSucceeded);
        }

        /// <summary>
        /// Chooses the target folder by media type, optionally adds a date folder, replaces any
        /// file with the same name, moves the extracted file there, records the path on the upload
        /// record, deletes the spool files and raises the completion event. It returns true unless
        /// an exception escapes.
        /// </summary>
        private bool DeliverPhoto(string unTarFileName)
        {
            MediaType mediaType = AlnoRexCloud.Utilities.Utility.GetMediaType(unTarFileName);

            // The spool file's timestamp is the fallback date when no EXIF date is available.
            DateTime dt = QuadeDex.Utilities.Utility.GetFileTimeStamp(mSpoolFileName);
            if (mExifData != null)
            {
                try
                {
                    // ExifDateTime2DateTime returns "yyyy-MM-dd HH:mm:ss", which is parsed again
                    // here; any failure keeps the file timestamp.
                    dt = DateTime.Parse(ExifDateTime2DateTime(mExifData.DateTimeTag));
                }
                catch { }
            }

            string savePath = SettingDataManager.Instance.PhotosPath;
            bool bOrganizeByDate = SettingDataManager.Instance.IsOrganizePhotosByDate;
            if (mediaType == MediaType.Video)
            {
                savePath = SettingDataManager.Instance.VideosPath;
                bOrganizeByDate = SettingDataManager.Instance.IsOrganizeVideosByDate;
            }
            else if (mediaType == MediaType.RAW)
            {
                savePath = SettingDataManager.Instance.RAWPath;
                bOrganizeByDate = SettingDataManager.Instance.IsOrganizeRAWByDate;
            }

            if (savePath.Length == 0)
            {
                // An empty configured path falls back to the user's Pictures folder plus a
                // localized subfolder name.
                savePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), StringResource.GetString("AlnoRex_Photos_Title"));
            }

            if (bOrganizeByDate)
            {
                // The subfolder is named yyyy-MM-dd from the chosen date.
                string dateName = dt.ToString("yyyy-MM-dd");
                savePath = Path.Combine(savePath, dateName);
            }

            FileInfo fi = new FileInfo(unTarFileName);
            DBFolderManager.CreateDirectory(savePath);

            string fileName = Path.Combine(savePath, fi.Name);

            // An existing file of the same name is replaced, because File.Move fails when the
            // target exists.
            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }

            File.Move(unTarFileName, fileName);

            bool result = true;

            // Only the in-memory record changes here; markFinisiedUpload saves it after this
            // method returns.
            mCardUpload.FilePath = fileName;

            CardFinishedTransfer(true);

            FireMobiCardTranferCompleteEvent(fileName);
            return result;
        }

        /// <summary>
        /// On success, deletes the spool file and the "temp" copy that EXIF reading writes next to
        /// it; with false nothing happens.
        /// </summary>
        public void CardFinishedTransfer(bool bSuccess)
        {
            if (bSuccess)
            {
                DBFolderManager.DeleteFile(mSpoolFileName);
                DBFolderManager.DeleteFile(mSpoolFileName + "temp");
            }
        }
#endregion

        /// <summary>
        /// Copies the EXIF date into the record in "yyyy-MM-dd HH:mm:ss" form when both arguments
        /// are non-null.
        /// </summary>
        private void updateCardUpload(AlnoRexCardUpload card, ExifData data)
        {
            if (card != null && data != null)
            {
                // Update the record (currently keys deep into AlnoRexCardUpload):
                card.DateTime = ExifDateTime2DateTime(data.DateTimeTag);
            }
        }

        /// <summary>
        /// Splits an EXIF value of the form "YYYY:MM:DD hh:mm:ss" on ':' and ' ' into six numbers
        /// and reformats them. Fewer parts, non-numeric parts or an out-of-range field throw, and
        /// callers have to catch that.
        /// </summary>
        private string ExifDateTime2DateTime(string exifDate)
        {
            string[] ymd = exifDate.Split(new string[] { ":", " " }, StringSplitOptions.None);
            DateTime dateTime = new DateTime(int.Parse(ymd[0]), int.Parse(ymd[1]), int.Parse(ymd[2]), int.Parse(ymd[3]), int.Parse(ymd[4]), int.Parse(ymd[5]));
            return dateTime.ToString("yyyy-MM-dd HH:mm:ss");
        }

        /// <summary>
        /// OR-ing keeps every flag already stored and adds the new ones before the record is saved.
        /// </summary>
        private void markFinisiedUpload()
        {
            mCardUpload.Flags = mCardUpload.Flags | mInFlags;
            AlnoRexCardUploadManager.Instance.UpdateWithCardUpload(mCardUpload);
        }

        /// <summary>
        /// Public entry point to the digest computation; it shares the MD5 context and also sets
        /// mUploadKey.
        /// </summary>
        public string TestComputeSpoolFile(string name)
        {
            return ComputeSpoolFileDigest(name);
        }

        /// <summary>
        /// Reads the spool file as a tar archive and copies every entry to one target path named
        /// after the card's file name, so with several entries the last one is what remains. Any
        /// exception, such as a bad archive, returns an empty string, which FinishedReceivingUpload
        /// treats as failure.
        /// </summary>
        private string UntarSpoolFileToDirectory(string spoolFileName, string fileName, string macAddress)
        {
            string unTarFileName = string.Empty;
            unTarFileName = Path.Combine(DBFolderManager.GetDeliverFolder(macAddress), Path.GetFileName(fileName));

            try
            {
                using (FileStream fs = File.OpenRead(spoolFileName))
                {
                    TarInputStream tis = new TarInputStream(fs);

                    TarEntry tarEntry = tis.GetNextEntry();
                    while (tarEntry != null)
                    {
                        byte[] buffer = new byte[4096];

                        using (FileStream fso = File.Create(unTarFileName))
                        {
                            // StreamUtils.Copy reads up to the end of the current tar entry only,
                            // so the loop moves from entry to entry.
                            StreamUtils.Copy(tis, fso, buffer);
                        }
                        tarEntry = tis.GetNextEntry();
                    }
                }
            }
            catch
            {
                unTarFileName = string.Empty;
            }
            return unTarFileName;
        }
        /// <summary>
        /// Adds or overwrites a key; besides request headers, it also stores reply controls such as
        /// Connection.
        /// </summary>
        private void SetHeaderValue(String key, String value)
        {
            if (!mHttpHeads.ContainsKey(key))
            {
                mHttpHeads.Add(key, string.Empty);
            }
            mHttpHeads[key] = value;
        }

        /// <summary>
        /// Builds the status line and headers of a reply. Keep-alive is used only when a Connection
        /// value exists and does not contain "close" in any case; for example "Keep-Alive" keeps
        /// the connection, while "close" or no header closes it. Content-Length is left out when
        /// the length is 0, and the block ends with a blank line.
        /// </summary>
        private string CreateResponseHeaders(int contentLength, String contentType)
        {
            string response = string.Empty;
            string connectionSetting = mHttpHeads.ContainsKey("Connection") ? mHttpHeads["Connection"] : null;
            Boolean keepAlive = ((connectionSetting == null || connectionSetting.ToLower().IndexOf("close") != -1))? false:true;
            if (!keepAlive)
            {
                // Storing null makes later replies in the same request close as well, since a null
                // setting means close.
                SetHeaderValue("Connection", null);
            }

            response += HTTP_RESPONSE_200;
            if (!string.IsNullOrEmpty(mAppName))
                response += string.Format("Server: {0}\r\n", mAppName);
            if (keepAlive)
                response += HTTP_CONNECTION_KEEP_ALIVE_HEADER;
            else
                response += HTTP_CONNECTION_CLOSE_HEADER;

            DateTime current = DateTime.UtcNow;
            // The "R" format gives the RFC 1123 date form that HTTP Date headers use, in UTC.
            response += String.Format("Date: {0}\r\n", current.ToString("R"));

            if (contentType == null)
                response += HTTP_CONTENT_TYPE_HEADER;
            else
                response += String.Format("Content-Type: {0}\r\n", contentType);

            if (contentLength > 0)
                response += String.Format("Content-Length: {0}\r\n", contentLength);

            response += "\r\n";

            return response;
        }

        /// <summary>
        /// Copies the first up to 256 KiB of the first tar entry into a temporary file next to the
        /// spool file and reads EXIF data from it into mExifData. EXIF parse errors are ignored,
        /// but errors opening the spool file are not caught here.
        /// </summary>
        private void ExifDataFromSpoolFile()
        {
            using (FileStream fs = new FileStream(mSpoolFileName, FileMode.Open, FileAccess.Read, FileShare.Read)) 
            {
                using (TarInputStream tis = new TarInputStream(fs)) 
                {
                    tis.GetNextEntry();

                    byte[] buffer = new byte[1024 * 256];
			        tis.Read(buffer, 0, buffer.Length);

                    using (FileStream tempfs = new FileStream(mSpoolFileName + "temp", FileMode.Create, FileAccess.ReadWrite))
                    {
                        tempfs.Write(buffer, 0, buffer.Length);
                        tempfs.Flush();
                    }

                    try
                    {
                        mExifData = AlnoRexCloud.Utilities.ExifDataHelper.ReadExifData(mSpoolFileName + "temp", true);


                    }
                    catch { }

                }
            }
        }



        /// <summary>
        /// True only while ReceiveHTTPInput is handling a chunk; the expiry handler reads it to
        /// avoid dropping a client mid-chunk.
        /// </summary>
        bool bTransferData = false;
        /// <summary>
        /// Percentage of the announced size already spooled; for example 250000 of 1000000 bytes
        /// gives 25.
        /// </summary>
        private double GetSpoolProgress()
        {
            return (mSpoolFileOffset * 100.0) / mFileSize;
        }

        /// <summary>
        /// Hashes the file block by block: each full 512-byte block gives a 16-bit checksum whose
        /// two bytes are fed to MD5 in BitConverter's machine byte order. Then the 16 decoded bytes
        /// of the default upload key are added and the result is encoded. A 1536-byte file gives
        /// three checksums, so 6 + 16 = 22 bytes are hashed. Tar files are padded to whole 512-byte
        /// blocks, and reading stops at the first short block.
        /// </summary>
        public string ComputeSpoolFileDigest(String fileName)
        {
            mCustomMD5.MD5Init();

            try
            {
                using (FileStream fs = File.OpenRead(fileName))
                {
                    while (true)
                    {
                        byte[] dataSubrange = new byte[512];

                        if (fs.Read(dataSubrange, 0, 512) < 512)
                        {
                            break;
                        }

                        byte[] checksumBase = BitConverter.GetBytes(InternetCheckSum512Bytes(dataSubrange, 512));
                        mCustomMD5.MD5Update(checksumBase, 2);
                    }
                }
            }
            catch
            {
            }
            // The key used here is the default one, and assigning it also replaces mUploadKey
            // until the next StartSession loads it from settings.
            mUploadKey = MobiCardData.DEFAULT_UPLOADKEY;

            byte[] output = new byte[16];
            byte[] input = DataConvertHelper.Decode(mUploadKey);

            mCustomMD5.MD5Update(input, 16);
            mCustomMD5.MD5Final(output);

            string md5Digest = DataConvertHelper.Encode(output, 16);
            Logger.LogHelper.Instance.LogDebug("md5Digest = " + md5Digest);
            return md5Digest;
        }

        /// <summary>
        /// Internet checksum: adds little-endian 16-bit words into a 32-bit sum, folds the carries
        /// back in and returns the complement. For bytes 01 00 02 00 the words 1 and 2 sum to 3,
        /// giving ~3 = 0xFFFC; an odd final byte is added as a low byte.
        /// </summary>
        private UInt16 InternetCheckSum512Bytes(Byte[] bytes, Int32 length)
        {
            UInt32 checksum = 0;
            Int32 cursor = 0;
            for (; length > 1; length -= 2)
            {
                checksum += (UInt16)(bytes[cursor] + (bytes[cursor+1] << 8));
                cursor+=2;
            }
            if (length == 1)
            {
                checksum += bytes[cursor];
            }
            // One fold can itself carry, so the return folds again: a sum of 0x1FFFF becomes 0x1 +
            // 0xFFFF = 0x10000, then 0x1 + 0x0 = 1, and ~1 = 0xFFFE.
            checksum = (checksum >> 16) + (checksum & 0xffff);

            return (UInt16)~((checksum >> 16) + (checksum & 0xffff));
        }

        /// <summary>
        /// A null content type makes the headers use the default text/xml UTF-8 type.
        /// </summary>
        private string CreateResponseHeaders(Int32 length)
        {
            return CreateResponseHeaders(length, null);
        }
        #region http treating
        /// <summary>
        /// Splits the header block into lines. A line containing ':' becomes a header: the text
        /// before the first colon is the case-sensitive key, and the rest is joined back with ':'
        /// and trimmed, so "SOAPAction: urn:StartSession" gives "urn:StartSession". A line without
        /// ':' is split on spaces, and a POST or GET request line stores its target path under the
        /// verb as written.
        /// </summary>
        private void ExtractHeaderFromString(String headersString)
        {
            String[] headerLines = headersString.Split(new string[]{"\r\n"}, StringSplitOptions.None);

            foreach (string line in headerLines)
            {
                string[] keyvalue = line.Split(new string[] { ":" }, StringSplitOptions.None);
                if (keyvalue.Length >= 2)
                {
                    if (!mHttpHeads.ContainsKey(keyvalue[0]))
                    {
                        mHttpHeads.Add(keyvalue[0], string.Empty);
                    }

                    string value = keyvalue[1];
                    for (int i = 2; i < keyvalue.Length; i++)
                    {
                        // Pieces after the first colon are trimmed before rejoining; the first
                        // piece is trimmed only as part of the whole value below.
                        value += ":" + keyvalue[i].Trim();
                    }

                    mHttpHeads[keyvalue[0]] = value.Trim();
                }
                else
                {
                    keyvalue = line.Split(new string[] { " " }, StringSplitOptions.None);
                    if (keyvalue.Length >= 2)
                    {
                        // The verb is compared in upper case but stored in its original case,
                        // while callers look up "POST" and "GET" exactly.
                        if (keyvalue[0].ToUpper().Equals("POST") || keyvalue[0].ToUpper().Equals("GET")){
                            if (!mHttpHeads.ContainsKey(keyvalue[0]))
                            {
                                mHttpHeads.Add(keyvalue[0], string.Empty);
                            }
                            mHttpHeads[keyvalue[0]] = keyvalue[1];
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Depth-first search below root, not including root itself, that returns the first element
        /// in document order whose Name equals name exactly; a prefixed name such as "ns:cnonce"
        /// does not match "cnonce". Returns null when nothing matches.
        /// </summary>
        private XmlNode GetXmlNode(XmlNode root, String name)
        {
            XmlNode result = null;
            foreach (XmlNode n in root.ChildNodes)
            {
                if (n.Name.Equals(name))
                {
                    result = n;
                }
                else
                {
                    result = GetXmlNode(n, name);
                }
                if (result != null)
                    break;
            }
            return result;
        }
        #endregion

        #endregion
        #region Event that notify SettingViewModel
        /// <summary>
        /// Raised once at the end of each finished upload with the delivery result.
        /// </summary>
        public delegate void MobiCardTranferDataEvent(Boolean bSuccess);
        public event MobiCardTranferDataEvent MobiCardTranferDataEventChanged;

        /// <summary>
        /// Carries the spooled share of the file in percent, from 0 to 100.
        /// </summary>
        public delegate void MobiCardTransferProgressEvent(int progress);
        public event MobiCardTransferProgressEvent MobiCardTransferProgressEventChanged;

        /// <summary>
        /// Carries the final path of a delivered file after it has been moved.
        /// </summary>
        public delegate void MobiCardTranferCompleteEvent(String path);
        public event MobiCardTranferCompleteEvent MobiCardTranferCompleteEventChanged;

        /// <summary>
        /// Handlers run on the thread that handles the incoming chunk, inside the upload path.
        /// </summary>
        private void FireMobiCardTranferDataEvent(Boolean bSuccess)
        {
            if (MobiCardTranferDataEventChanged != null)
            {
                MobiCardTranferDataEventChanged(bSuccess);
            }
        }

        /// <summary>
        /// Handler exceptions are not caught here and leave through ReceiveHTTPInput.
        /// </summary>
        private void FireMobiCardTransferProgressEvent(int progress)
        {
            if (MobiCardTransferProgressEventChanged != null)
            {
                MobiCardTransferProgressEventChanged(progress);
            }
        }

        /// <summary>
        /// Unlike the other raise methods, handler exceptions are logged and swallowed, so a
        /// failing handler does not stop the reply being sent.
        /// </summary>
        private void FireMobiCardTranferCompleteEvent(String path)
        {
            try
            {
                if (MobiCardTranferCompleteEventChanged != null)
                {
                    MobiCardTranferCompleteEventChanged(path);
                }
            }catch
                (Exception e){
                    Logger.LogHelper.Instance.LogError(e.ToString());
                }
        }
        #endregion
    }
}
