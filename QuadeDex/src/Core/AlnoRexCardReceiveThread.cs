/*
 * Serves one card connection's HTTP/SOAP traffic. Each chunk passed to ReceiveHTTPInput goes
 * through the state machine in HttpInputHandle, which separates headers from body and sends each
 * POST either to SOAP dispatch (StartSession, GetPhotoStatus, MarkLastPhotoInRoll) or to multipart
 * upload handling. StartSession issues a server nonce and an MD5 credential. GetPhotoStatus checks
 * the client's credential, picks a spool file and resume offset, and hands a transfer tag to the
 * host so a later connection can continue the same file. Upload bytes are appended to the spool
 * file while a running MD5 over per-512-byte checksums is updated; once the integrity-digest part
 * arrives, the digest is checked and the tar content is extracted and delivered. Two 60-second
 * timers close idle connections or fault stalled transfers, and every response leaves through
 * mHost.PostOutPut.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Timers;
using System.Xml;
using ConfigData;
using NordaTor.Data;
using AlnoRexCardTransferTag = QuadeDex.Core.AlnoRexCardTransferTag;
using AlnoRexCloud.Utilities;
using QuadeDex.Data;
using QuadeDex.Utilities;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Tar;
using Logger;
using System;
using System.Windows.Threading;
using System.Windows.Media.Imaging;	
using NordaTor.Utilities;
namespace QuadeDex.Core
{
	public class AlnoRexCardReceiveThread
	{
		/// <summary>
		/// Shared by all instances; fills the 16-byte server nonce with non-zero random bytes in
		/// StartSession.
		/// </summary>
		private static RNGCryptoServiceProvider rngCsp = new RNGCryptoServiceProvider();
		private AutoResetEvent mActionResetEvent = new AutoResetEvent(false);
		private IAlnoRexCardReceiveHost mHost;
		/// <summary>
		/// Bit tested in the productfeatures value to decide card.IsMobiPro.
		/// </summary>
		private const int ALNOREX_BOARD_FEATURE_RAW = 2;
		/// <summary>
		/// Both paths are compared exactly against the request-line target stored under the "POST"
		/// header key.
		/// </summary>
		private const string HTTP_POST_NONUPLOAD = "/api/soap/eyefilm/v1";
		private const string HTTP_POST_UPLOAD = "/api/soap/eyefilm/v1/upload";
		private const string XML_DOC = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>";
		private const string SOAP_ENVELOPE_BEGIN = "<SOAP-ENV:Envelope xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\">";
		private const string SOAP_ENVELOPE_END = "</SOAP-ENV:Envelope>";
		/// <summary>
		/// {0} is the operation name, which also forms the Response element name; {1} is the inner
		/// XML of the response.
		/// </summary>
		private const string SOAP_BODY_RESPONSE_FORMAT = "<SOAP-ENV:Body><{0}Response xmlns=\"AlnoRex/SOAP/EyeFilmService\">{1}</{0}Response></SOAP-ENV:Body>";
		/// <summary>
		/// {0} is placed in the fault Value element and {1} in the Reason text; callers pass small
		/// integers as codes.
		/// </summary>
		private const string SOAP_BODY_FAULT = "<SOAP-ENV:Body><SOAP-ENV:Fault><SOAP-ENV:Code><SOAP-ENV:Value>{0}</SOAP-ENV:Value></SOAP-ENV:Code><SOAP-ENV:Reason><SOAP-ENV:Text xml:lang=\"en-US\">{1}</SOAP-ENV:Text></SOAP-ENV:Reason></SOAP-ENV:Fault></SOAP-ENV:Body>";
		private const string HTTP_CONNECTION_CLOSE_HEADER = "Connection: Close\r\n";
		/// <summary>
		/// Emitted by CreateResponseHeaders whenever the stored Connection value exists and does
		/// not contain "close".
		/// </summary>
		private const string HTTP_CONNECTION_KEEP_ALIVE_HEADER = "Connection: Keep-Alive\r\nKeep-Alive: timeout=500, max=10\r\n";
		private const string HTTP_CONTENT_TYPE_HEADER = "Content-Type: text/xml; charset=\"utf-8\"\r\n";
		private const string HTTP_RESPONSE_200 = "HTTP/1.1 200 OK\r\n";
		/// <summary>
		/// A boundary counts as the start of the file part only when this line begins exactly
		/// boundary length plus 4 characters after it, which is the length of "--", the boundary
		/// and "\r\n".
		/// </summary>
		private const string HTTP_MULTIPART_FILENAME_HEADER = "Content-Disposition: form-data; name=\"FILENAME\"";
		/// <summary>
		/// Marks the trailing part that carries the 32-character integrity digest; found with the
		/// same position rule as the FILENAME header.
		/// </summary>
		private const string HTTP_MULTIPART_INTEGRITYDIGEST_HEADER = "Content-Disposition: form-data; name=\"INTEGRITYDIGEST\"";
		/// <summary>
		/// The 32 characters just before this tag are read as the file signature in
		/// ReceivedUploadHeader.
		/// </summary>
		private const string FILESIGNATUREENDTAG = "</filesignature>";
		private Thread mReceiverThread;
		/// <summary>
		/// Set to false only by Close; StartSession handling checks it and gives up once it is
		/// false.
		/// </summary>
		private bool bRunning = true;
		
		/// <summary>
		/// Holds header bytes and non-multipart bodies. Appends that would bring it to 32768 bytes
		/// or more are refused with a fault.
		/// </summary>
		private ArrayList mHttpInputBuffer = new ArrayList();
		/// <summary>
		/// Reset to IDLE after each completed SOAP body or finished upload; the IDLE case clears
		/// all per-request state.
		/// </summary>
		private HTTPREQUESTSTATUS mHttpRequestStatus;
		/// <summary>
		/// Start position for the search for the blank line that ends the headers.
		/// </summary>
		private int mHttpInputOffset;
		private Dictionary<string, string> mHttpHeads = new Dictionary<string, string>();
		private string mHttpOutputBuffer = string.Empty;
		/// <summary>
		/// -1 stands for a Content-Length header that is missing, zero or not numeric; such a POST
		/// is handled as multipart.
		/// </summary>
		private long mHttpContentLength;
		private long mHttpContentReceived;
		/// <summary>
		/// Multipart bytes held while the file part's start is being located, and later the tail
		/// bytes kept back while the integrity-digest part is searched for.
		/// </summary>
		private ArrayList mMutipartBuffer = new ArrayList();
		private string mMultipartBoundaryString = string.Empty;
		/// <summary>
		/// -1 until the data of the first matched part is located; the IDLE case resets it so each
		/// request searches again.
		/// </summary>
		private int mMultipartFormFileOffset;
		/// <summary>
		/// Declared file size from GetPhotoStatus or from a restored transfer tag; zero means
		/// neither has happened on this object.
		/// </summary>
		private long mFileSize;
		private string mMACAddress = string.Empty;
		/// <summary>
		/// Server nonce issued by StartSession; GetPhotoStatus uses it to compute the expected
		/// client credential.
		/// </summary>
		private string mOutSNonce = string.Empty;
		/// <summary>
		/// Delivery flag bits requested by the card, reduced to the destinations the stored upload
		/// record lacks.
		/// </summary>
		private int mInFlags;
		private int mTransferMode;
		private string mInFileName = string.Empty;
		private string mInFileSignature = string.Empty;
		private string mInIntegrityDigest = string.Empty;
		private int mExpectedUploadLength;
		/// <summary>
		/// Bytes already present in the spool file; reported to the card as the resume offset and
		/// used as the progress numerator.
		/// </summary>
		private long mSpoolFileOffset;
		private string mSpoolFileName;
		private long mLastProgressUpdateTime;
		/// <summary>
		/// Ensures at most one EXIF read per request; preset to true for names not ending in .jpg.
		/// </summary>
		private bool bThumbnailExtractionAttempted;
		private int mDelegateProgressId;
		private NordaTor.Data.AlnoRexCardUpload mCardUpload;
		private CardMediaRecipientDelegate mCardMediaRecipientDelegate;
		private string mUploadKey = string.Empty;
		private TcpClient mCurrentTcpClient;
		private ExifData mExifData;
		/// <summary>
		/// True while a chunk is being processed under the lock; the expire timer sends its fault
		/// only while this is false.
		/// </summary>
		private bool bTransferData = false;
		private List<TcpClient> mTcpClients = new List<TcpClient>();
		private Thread mDisconnectThread;

		/// <summary>
		/// Rejects a second StartSession on this object while the first one's handler is still
		/// running.
		/// </summary>
		private bool bStartSessioning;
		/// <summary>
		/// Once set, every incoming chunk restarts the transfer expire timer.
		/// </summary>
		private bool bAfterStartSession;
		/// <summary>
		/// Set when a StartSession is seen; Close then signals the shared
		/// ReceiveTransferResetEvent.
		/// </summary>
		private bool bLocking;
		private bool bUIActivate;
		/// <summary>
		/// Snapshot of session and file state that the host stores by file signature, so another
		/// connection object can resume the same upload.
		/// </summary>
		private AlnoRexCardTransferTag mAlnoRexCardTransferTag;
		/// <summary>
		/// Spool file position up to which full 512-byte blocks have already been fed into the
		/// running digest.
		/// </summary>
		private long mComputeSpoolOffset;
		private BitmapImage defaultPhotoThumb = new BitmapImage(new Uri("/Assets/TransferringThumb.png", UriKind.Relative));
		/// <summary>
		/// Single MD5 state shared by the credential checks, the running spool digest and the full
		/// recompute. Every MD5Init discards the running spool digest, so the order of calls on it
		/// matters.
		/// </summary>
		private CustomMD5 mCustomMD5 = new CustomMD5();
		/// <summary>
		/// Both timers use a 60000 ms interval. Handlers are removed before being added so they are
		/// never attached twice. The connect timeout starts at once, so a client that sends nothing
		/// is closed after a minute.
		/// </summary>
		public AlnoRexCardReceiveThread(TcpClient tcpClient, IAlnoRexCardReceiveHost host)
		{
			mCurrentTcpClient = tcpClient;
			mHost = host;
			mTranferExpireTimer.Interval = 60000;
			mTranferExpireTimer.Elapsed -= mTranferExpireTimer_Elapsed;
			mTranferExpireTimer.Elapsed += mTranferExpireTimer_Elapsed;

			mConnectTimeoutTimer.Interval = 60000;
			mConnectTimeoutTimer.Elapsed -= mConnectTimeoutTimer_Elapsed;
			mConnectTimeoutTimer.Elapsed += mConnectTimeoutTimer_Elapsed;

			// Reads tcpClient.Client.RemoteEndPoint, so the constructor needs a non-null client
			// that has a socket.
			LogHelper.Instance.LogDebug(string.Format("Create AlnoRexCardReceiveThread!!!! mTranferExpireTimer = {0} mConnectTimeoutTimer ={1} client = {2}", mTranferExpireTimer.GetHashCode(), mConnectTimeoutTimer.GetHashCode(), tcpClient.Client.RemoteEndPoint.ToString()));
			StartTimeoutTimer();
		}

		/// <summary>
		/// Fires when 60 s pass without the timer being stopped by incoming data. It restarts the
		/// current card's last-photo timer, then closes the connection.
		/// </summary>
		void mConnectTimeoutTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			LogHelper.Instance.LogDebug("mConnectTimeoutTimer_Elapsed");
			if(mHost.CurrentMobiCardData != null)
			{
				mHost.CurrentMobiCardData.StartLastphotoDetectTimer();
			}
			Close();
		}

		/// <summary>
		/// Armed after StartSession and restarted by each chunk. If no chunk is being processed
		/// when it fires, it posts fault code 3, then swaps to the connect timeout, so another
		/// silent minute closes the connection.
		/// </summary>
		void mTranferExpireTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			LogHelper.Instance.LogDebug("mTranferExpireTimer_Elapsedm time = " + e.GetHashCode());
			if (mCurrentTcpClient != null && !bTransferData)
			{
				LogHelper.Instance.LogDebug("ResponseFailed Tcpclient expire");
				ResponseFailed(mCurrentTcpClient, string.Format(SOAP_BODY_FAULT, 3, "Tcpclient expire"));
			}
			StopExpireTimer();

			StartTimeoutTimer();
		}
		

		public TcpClient CurrentTcpClient
		{
			get
			{
				return mCurrentTcpClient;
			}
		}

		public bool IsRunning
		{
			get
			{
				return bRunning;
			}
		}

		public CardMediaRecipientDelegate CardMediaRecipientDelegate
		{
			get
			{
				return mCardMediaRecipientDelegate;
			}
			set
			{
				mCardMediaRecipientDelegate = value;
			}
		}

		public bool UIActivate
		{
			set
			{ 
				bUIActivate = value;	
			}
			get
			{
				return bUIActivate;
			}
		}

		public bool IsMobiCard(string address)
		{
			try
			{
				var endPoint = mCurrentTcpClient.Client.RemoteEndPoint as IPEndPoint;
				return endPoint.Address.ToString().Contains(address);
			}
			catch (Exception e)
			{  
				LogHelper.Instance.LogDebug(e.ToString());
			}
			return false;
		}
		/// <summary>
		/// Public entry for each received chunk. An empty array is ignored and leaves the timers as
		/// they were; otherwise the connect timeout is stopped before parsing, and this method does
		/// not restart it.
		/// </summary>
		public void ReceiveHTTPInput(byte[] receiveData)
		{
			int receiveLength = receiveData.Length;
			string httpInput = string.Empty;
			if (receiveData.Length == 0)
			{
				return;
			}
			StopTimeoutTimer();
			HttpInputHandle(receiveData);
		}
		private object mReceiveLocker = new object();

		/// <summary>
		/// Serialized by mReceiveLocker, so chunks from different threads never interleave. IDLE
		/// and the header state loop with continue; the body, multipart and draining states return.
		/// Every path shown returns an empty string.
		/// </summary>
		private string HttpInputHandle(byte[] receiveData)
		{
			lock (mReceiveLocker)
			{
				int receiveLength = receiveData.Length;
				string strReceive = string.Empty;
				if (receiveData.Length == 0)
				{
					return string.Empty;
				}
				bTransferData = true;

				var str = Encoding.Default.GetString(receiveData, 0, receiveData.Length);
				// In the multipart state, raw chunks skip mHttpInputBuffer and go straight to
				// ReceivedUploadData. Example: 30000 bytes buffered plus a 3000-byte chunk gives
				// 33000 >= 32768, so fault code 4 is posted and the chunk is dropped.
				if (mHttpRequestStatus != HTTPREQUESTSTATUS.HTTP_REQUEST_STATE_RECEIVING_BODY_MULTIPART)
				{
					if ((mHttpInputBuffer.Count + receiveLength) >= 32768)
					{
						LogHelper.Instance.LogError("HTTP input buffer overflow before the end of headers");
						ResponseFailed(mCurrentTcpClient, string.Format(SOAP_BODY_FAULT, 4, "HTTP input buffer overflow before the end of headers"));
						return strReceive;
					}
					mHttpInputBuffer.AddRange(receiveData);
				}
				if (bAfterStartSession)
				{
					StartExpireTimer();
				}
				if (mHost.CurrentMobiCardData != null)
				{
					mHost.CurrentMobiCardData.StopLastphotoDetectTimer();
				}

				
				while (true)
				{
					switch (mHttpRequestStatus)
					{
						// Reached for the first chunk of each request; it clears everything the
						// previous request left, then moves on to header parsing within the same
						// call.
						case HTTPREQUESTSTATUS.HTTP_REQUEST_STATE_IDLE:
							LogHelper.Instance.LogInfo("HTTP_REQUEST_STATE_IDLE");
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
							break;
						case HTTPREQUESTSTATUS.HTTP_REQUEST_STATE_RECEIVING_HEADERS:
							// The whole buffer is decoded again on every chunk until the header
							// terminator shows up.
							string rawInputString = Encoding.Default.GetString(mHttpInputBuffer.ToArray(typeof(byte)) as byte[]);
							LogHelper.Instance.LogInfo("HTTP_REQUEST_STATE_RECEIVING_HEADERS = " + mCurrentTcpClient.Client.RemoteEndPoint.ToString());
							LogHelper.Instance.LogDebug(rawInputString);
						
							int searchLength = rawInputString.Length - mHttpInputOffset;
							int eoh = rawInputString.IndexOf("\r\n\r\n", mHttpInputOffset, searchLength);
							// Headers are still incomplete; keep the bytes and wait for the next
							// chunk.
							if (eoh == -1)
							{
								bTransferData = false;
								return strReceive;
							}

							mHttpInputOffset = mHttpInputOffset + receiveLength - 3;
							// The client's own address is recorded afterwards under X-Client-Addr,
							// overriding any such header sent by the client.
							ExtractHeaderFromString(rawInputString.Substring(0, eoh));

							if (mCurrentTcpClient != null)
							{
								var endPoint = mCurrentTcpClient.Client.RemoteEndPoint as IPEndPoint;
								SetHeaderValue("X-Client-Addr", endPoint.Address.ToString());
							}

							// Adding 4 skips the blank line itself; what remains in the buffer is
							// the start of the body, and receiveLength now counts only those
							// bytes.
							int bodyOffset = eoh + 4;
							eoh = 0;
							mHttpInputBuffer.RemoveRange(0, bodyOffset);
							receiveLength = mHttpInputBuffer.Count;

							try
							{
								// A missing key throws KeyNotFoundException and a non-numeric
								// value throws FormatException; both fall back to -1, as does an
								// explicit 0.
								mHttpContentLength = System.Convert.ToInt64(mHttpHeads["Content-Length"]);
								if (mHttpContentLength == 0)
								{
									mHttpContentLength = -1;
								}
							}
							catch
							{
								mHttpContentLength = -1;
							}

							// GET requests get no response; the state returns to IDLE for the next
							// request.
							if (mHttpHeads.ContainsKey("GET"))
							{
								mHttpRequestStatus = HTTPREQUESTSTATUS.HTTP_REQUEST_STATE_IDLE;
								bTransferData = false;
								
								return string.Empty;
							}
							else if (mHttpHeads.ContainsKey("POST"))
							{
								// Requests without a usable Content-Length are treated as uploads.
								// The boundary is everything after "boundary=", e.g.
								// "multipart/form-data; boundary=xyz" gives "xyz".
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
												mMultipartBoundaryString = contentType.Substring(boundaryOffset + 9);
												LogHelper.Instance.LogInfo("MultipartBoundaryString = " + mMultipartBoundaryString);
											}
										}
										
										LogHelper.Instance.LogDebug("Enter HTTP_REQUEST_STATE_RECEIVING_BODY_MULTIPART !!!!!!!!! + receiveLength = " + receiveLength.ToString()) ;
										LogHelper.Instance.LogDebug(string.Format("Enter HTTP_REQUEST_STATE_RECEIVING_BODY_MULTIPART !!!!!!!!! Receive fileSize = {0}, filename={1} ip = {2}", mFileSize, mInFileName, mCurrentTcpClient.Client.RemoteEndPoint.ToString()));
										
										mHttpRequestStatus = HTTPREQUESTSTATUS.HTTP_REQUEST_STATE_RECEIVING_BODY_MULTIPART;
										// Registers this object with the host once an upload body
										// starts.
										mHost.RegisterThread(this);

										// Body bytes that arrived together with the headers are
										// moved into mMutipartBuffer. Zeroing receiveLength makes
										// the multipart state pass an empty array, so
										// ReceivedUploadData works only on those buffered bytes.
										if (receiveLength > 0)
										{
											mMutipartBuffer.AddRange(mHttpInputBuffer);
											mHttpContentReceived += receiveLength;
											receiveLength = 0;
										}
										else
										{
											// Headers ended exactly at the chunk end; the
											// multipart state is already set, so the next chunk is
											// routed straight to upload handling.
											bTransferData = false;
											return strReceive;
										}

									}
									catch(Exception exception)
									{
										LogHelper.Instance.LogError(exception.ToString());
									}
								}
								else if (mHttpHeads["POST"].Equals(HTTP_POST_NONUPLOAD))
								{
									LogHelper.Instance.LogDebug("Enter HTTP_POST_NONUPLOAD");
									mHttpRequestStatus = HTTPREQUESTSTATUS.HTTP_REQUEST_STATE_RECEIVING_BODY;
								}
								else
								{
									// Any other POST target leaves the object draining. Later
									// chunks are still appended to mHttpInputBuffer up to the cap,
									// but nothing parses them.
									mHttpRequestStatus = HTTPREQUESTSTATUS.HTTP_REQUEST_STATE_DRAINING;
									LogHelper.Instance.LogDebug("Enter HTTP_REQUEST_STATE_DRAINING");
								}
							}
							else
							{
								mHttpRequestStatus = HTTPREQUESTSTATUS.HTTP_REQUEST_STATE_DRAINING;
							}
							continue;

						// Waits until the buffer holds Content-Length bytes. Example:
						// Content-Length 300 with 120 bytes buffered returns; a following 180-byte
						// chunk makes 300, and the SOAP request is handled.
						case HTTPREQUESTSTATUS.HTTP_REQUEST_STATE_RECEIVING_BODY:
							LogHelper.Instance.LogInfo("HTTP_REQUEST_STATE_RECEIVING_BODY");
							mHttpContentReceived += receiveLength;
							if (mHttpInputBuffer.Count >= mHttpContentLength)
							{
								strReceive = ReceivedSOAPRequest(mCurrentTcpClient);
								mHttpRequestStatus = HTTPREQUESTSTATUS.HTTP_REQUEST_STATE_IDLE;
								mHttpInputBuffer.Clear();
							}
							bTransferData = false;
							
							return strReceive;
						// receiveData is the new raw chunk, or an empty array right after the
						// headers when the leftover bytes already sit in mMutipartBuffer.
						case HTTPREQUESTSTATUS.HTTP_REQUEST_STATE_RECEIVING_BODY_MULTIPART:
							mHttpContentReceived += receiveLength;

							if (receiveLength <= 0)
							{
								receiveData = new byte[0];
								
							}
							if (mFileSize == 0)
							{
								LogHelper.Instance.LogDebug(string.Format("!!!!!!!!!!!!!!!!!!!!!!!!!Receive fileSize = {0}, filename={1}", mFileSize, mInFileName));
							}
							byte[] test = mHttpInputBuffer.ToArray(typeof(byte)) as byte[];

							strReceive = ReceivedUploadData(receiveData, receiveData.Length);
							bTransferData = false;
							return strReceive;
						case HTTPREQUESTSTATUS.HTTP_REQUEST_STATE_DRAINING:
							bTransferData = false;
							return strReceive;
					}
				}
			}
		}

		/// <summary>
		/// Runs once the first matched part's data is found; the buffer then starts with that
		/// part's content. Everything up to the first blank line is parsed as header lines and
		/// removed, so the file bytes come first. Without a blank line the buffer is left
		/// untouched.
		/// </summary>
		private void ReceivedUploadHeader()
		{
			string dataString = ConvertBytesArray2String(mMutipartBuffer);
			int bufferLength = mMutipartBuffer.Count;
			int eoh = dataString.IndexOf("\r\n\r\n");
			if (eoh == -1)
			{
				return;
			}
			var fileSignatureEnd = dataString.IndexOf(FILESIGNATUREENDTAG);
			// The signature is taken only when the end tag appears after position 0; it is the 32
			// characters right before the tag.
			if (fileSignatureEnd > 0)
			{
				var signature = dataString.Substring(fileSignatureEnd - 32, 32);
				LogHelper.Instance.LogDebug("ReceivedUploadHeader filesignature = " + signature);

				// A zero size means this object never handled GetPhotoStatus, so upload state is
				// restored from the host's tag. On failure the size stays zero and
				// ReceivedUploadData answers with fault code 5.
				if (mFileSize == 0)
				{
					try
					{
						mAlnoRexCardTransferTag = mHost.GetAlnoRexCardTransferTag(signature);
						mFileSize = mAlnoRexCardTransferTag.FileSize;
						mOutSNonce = mAlnoRexCardTransferTag.OutSNonce;
						mUploadKey = mAlnoRexCardTransferTag.UploadKey;
						mSpoolFileName = mAlnoRexCardTransferTag.SpoolFileName;
						mSpoolFileOffset = mAlnoRexCardTransferTag.SpoolFileOffset;
						mInFlags = mAlnoRexCardTransferTag.InFlags;
						mInFileName = mAlnoRexCardTransferTag.InFileName;
						mMACAddress = mAlnoRexCardTransferTag.MACAddress;
						mCardUpload = AlnoRexCardUploadManager.Instance.CardUploadBySignature(signature);
					}
					catch (Exception exception)
					{
						LogHelper.Instance.LogError(exception.ToString());
					}
				}
			}
			
			// Lines containing a colon are merged into mHttpHeads as name/value pairs, adding to
			// the request headers already stored.
			ExtractHeaderFromString(dataString.Substring(0, eoh));
			if (mCurrentTcpClient != null)
			{
				var endPoint = mCurrentTcpClient.Client.RemoteEndPoint as IPEndPoint;
				SetHeaderValue("X-Client-Addr", endPoint.Address.ToString());
			}

			int bodyOffset = eoh + 4;
			eoh = 0;
			mMutipartBuffer.RemoveRange(0, bodyOffset);
		}
		/// <summary>
		/// Chooses the handler by substring match on the SOAPAction header and parses the body with
		/// XmlDocument; malformed XML gets fault code 2. Without SOAPAction the request counts as
		/// unknown, and the posted buffer is the empty one left by the IDLE reset.
		/// </summary>
		private string ReceivedSOAPRequest(TcpClient tcpClient)
		{
			string requestString = string.Empty;
			XmlDocument xmlDocument = null;
			try
			{
				LogHelper.Instance.LogDebug("ReceivedSOAPRequest tcpclient = " + tcpClient.Client.RemoteEndPoint.ToString());
			}
			catch
			{}
			if (mHttpHeads.ContainsKey("SOAPAction"))
			{
				requestString = mHttpHeads["SOAPAction"];
				xmlDocument = new XmlDocument();
				byte[] tempBytes = mHttpInputBuffer.ToArray(typeof(byte)) as byte[];
				string inputXmlString = Encoding.Default.GetString(tempBytes);
				LogHelper.Instance.LogDebug("StartSession = " + inputXmlString);
				try
				{
					xmlDocument.LoadXml(inputXmlString);
				}
				catch
				{
					ResponseFailed(tcpClient, string.Format(SOAP_BODY_FAULT, 2, "Missing or invalid parameters"));
					return string.Empty;
				}
			}

			// bLocking makes Close release the shared ReceiveTransferResetEvent. If the object was
			// already closed, the event is set here and nothing is answered.
			if (requestString.Contains("urn:StartSession"))
			{

				LogHelper.Instance.LogDebug("bStartSessioning = " + bStartSessioning.ToString());
				bool timeout = false;
				bLocking = true;
				LogHelper.Instance.LogDebug("after ReceiveTransferResetEvent WaitOne timeout = " + timeout.ToString());
				if (!bRunning)
				{
					LogHelper.Instance.LogDebug("Exit WaitOne !");
					AlnoRexCardReceiveAsync.ReceiveTransferResetEvent.Set();
					return string.Empty;
				}
				
				// Fault code 5 when this object is still inside an earlier StartSession handler;
				// the body is discarded.
				if (bStartSessioning)
				{
					ResponseFailed(mCurrentTcpClient, string.Format(SOAP_BODY_FAULT, 5, "StartSession busy!!"));
					mHttpInputBuffer.Clear();
					return string.Empty;
				}
				else if (timeout)
				{
					ResponseFailed(mCurrentTcpClient, string.Format(SOAP_BODY_FAULT, 6, "StartSession timeout!!"));
					mHttpInputBuffer.Clear();
					return string.Empty;
				}
				// The flag is held only while the handler and the host's SetStartTransfer call
				// run.
				bStartSessioning = true;	
				ReceivedStartSessionRequest(tcpClient, xmlDocument);

				if (mHost.CurrentMobiCardData != null)
				{
					AlnoRexCardConnectHelper.Instance.SetStartTransfer(mHost.CurrentMobiCardData);
				}
				
				mHttpInputBuffer.Clear();
				bStartSessioning = false;
				
				// From here on, every chunk restarts the expire timer.
				bAfterStartSession = true;
				try
				{
					// CurrentMobiCardData or its config may be null; the resulting exception is
					// only logged.
					LogHelper.Instance.LogDebug(string.Format("after ReceiveTransferResetEvent WaitOne {0}, card = {1}", tcpClient.Client.RemoteEndPoint.ToString(), mHost.CurrentMobiCardData.ConfigInfo.CustomName));
				}
				catch (Exception e)
				{
					LogHelper.Instance.LogDebug("after ReceiveTransferResetEvent WaitOne" + e.ToString());
				}
			}
			else if (requestString.Contains("urn:GetPhotoStatus"))
			{
				ReceivedGetPhotoStatusRequest(xmlDocument);
			}
			else if (requestString.Contains("MarkLastPhotoInRoll"))
			{
				ReceivedMarkLastPhotoInRoll();
			}
			else
			{
				string soapRequestId = string.Empty;
				LogHelper.Instance.LogError("Unknown SOAP request " + requestString);
			}

			// Sends whatever the selected handler stored in mHttpOutputBuffer.
			mHost.PostOutPut(tcpClient, mHttpOutputBuffer);

			return string.Empty;
		}

		/// <summary>
		/// Always answers with a SOAP fault carrying code 2 and the text "Last Photo". The
		/// Connection value is set before the headers are built, so the response closes the
		/// connection.
		/// </summary>
		private void ReceivedMarkLastPhotoInRoll()
		{
			LogHelper.Instance.LogInfo("ReceivedMarkLastPhotoInRoll");
			string soapResponse = string.Empty;
			soapResponse += XML_DOC;
			soapResponse += SOAP_ENVELOPE_BEGIN;
			soapResponse += string.Format(SOAP_BODY_FAULT, 2, "Last Photo");
			SetHeaderValue("Connection", "Close");
			soapResponse += SOAP_ENVELOPE_END;
			string outputBuffer = string.Empty;
			outputBuffer += CreateResponseHeaders(soapResponse.Length);
			outputBuffer += soapResponse;
			mHttpOutputBuffer = outputBuffer;
		}
		/// <summary>
		/// Accepts a session when the card MAC resolves to a known card and cnonce has 32
		/// characters. It replies with credential = MD5 over 38 bytes: 6 MAC bytes, 16 cnonce
		/// bytes, 16 upload-key bytes. It also returns a fresh server nonce and opens a new
		/// transfer tag.
		/// </summary>
		private void ReceivedStartSessionRequest(TcpClient tcpClient, XmlDocument xmlDocument)
		{
			string cnonce = null;
			string soapResponse = string.Empty;
			soapResponse += XML_DOC;
			soapResponse += SOAP_ENVELOPE_BEGIN;
			XmlNode root = xmlDocument.DocumentElement;
			XmlNamespaceManager ns = new XmlNamespaceManager(xmlDocument.NameTable);
			ns.AddNamespace("SOAP-ENV", "http://schemas.xmlsoap.org/soap/envelope/");
			ns.AddNamespace("ns1", "AlnoRex/SOAP/EyeFilm");
			
			XmlNode node = GetXmlNode(root, "macaddress");
			if (node != null)
			{
				mMACAddress = node.InnerText;
				LogHelper.Instance.LogDebug(string.Format("mHost.CurrentMobiCardData is {0}", mHost.CurrentMobiCardData == null ? "null" : mHost.CurrentMobiCardData.ConfigInfo.CustomName));
				var macAddress = QuadeDex.Utilities.Utility.GetMACAddressDelimetedByString(mMACAddress, "-");
				// With no current card, or a current card in infrastructure mode under another
				// MAC, the configured card list is searched. A matching pro card with a
				// non-default upload key becomes the host's current card; any other match nulls
				// the MAC, which leads to fault code 2. If nothing matches, the MAC stays.
				if (mHost.CurrentMobiCardData == null
					|| (mHost.CurrentMobiCardData.MacAddress != macAddress
					&& mHost.CurrentMobiCardData.IsInfrastructureMode))
				{
					foreach (var localCardData in ConfigDataManager.Instance.MobiCardList)
					{
						if (localCardData.MacAddress == macAddress)
						{
							if (localCardData.IsMobiProCard && localCardData.UploadKey != MobiCardData.DEFAULT_UPLOADKEY)
							{
								LogHelper.Instance.LogDebug("Infrastructure connect mobiCard mac = " + localCardData.MacAddress);
								mHost.CurrentMobiCardData = localCardData;
								localCardData.IsInfrastructureMode = true; 
							}
							else
							{
								mMACAddress = null;  //不是mobiPro
							}
							break;
						}
					}
				} 
				else if (mHost.CurrentMobiCardData.MacAddress != QuadeDex.Utilities.Utility.GetMACAddressDelimetedByString(mMACAddress, "-"))
				{

					mMACAddress = null;
				}
			}

			node = GetXmlNode(root, "cnonce");
			if (node != null)
			{
				cnonce = node.InnerText;
			}

			// A missing, rejected or wrongly sized input gets fault code 2 and closes the
			// connection.
			if (mMACAddress == null || cnonce == null || cnonce.Length != 32)
			{
				//连接失败
				soapResponse += string.Format(SOAP_BODY_FAULT, 2, "Missing or invalid parameters");
				SetHeaderValue("Connection", "Close");
			}
			else
			{
				ConfigData.Card card = QuadeDex.Utilities.Utility.FindCardWithMac(QuadeDex.Utilities.Utility.GetMACAddressDelimetedByString(mMACAddress, "-"));
				// The MAC passed the checks above but no card record matches it, so fault code 3
				// is sent.
				if (card == null)
				{
					//找不到卡
					soapResponse += string.Format(SOAP_BODY_FAULT, 3, "This device is not authorized to receive content from the card");
					SetHeaderValue("Connection", "Close");
				}
				else
				{
					// The feature bit can only turn IsMobiPro on; once it is true, productfeatures
					// is not read again. Example: "3" gives 3 & 2 = 2, which is true; "1" gives
					// false.
					node = GetXmlNode(root, "productfeatures");
					if (node != null && !card.IsMobiPro)
					{
						
						var featureFlags = System.Convert.ToInt32(node.InnerText);
						card.IsMobiPro = (featureFlags & ALNOREX_BOARD_FEATURE_RAW) != 0;
					}
					
					LogHelper.Instance.LogDebug("cnonce = " + cnonce);
					
					//获取uploadkey
					mUploadKey = mHost.CurrentMobiCardData.IsInfrastructureMode? mHost.CurrentMobiCardData.UploadKey : MobiCardData.DEFAULT_UPLOADKEY;
					mTransferMode = (card.IsRAWEnable && card.IsMobiPro) ? 546 : 34;

					// The response always reports a transfer mode timestamp of 0.
					long transferModeTimestamp = 0;
					// Layout: MAC bytes at 0..5, client nonce at 6..21, upload key at 22..37.
					byte[] text = new byte[38];
					Array.Copy(DataConvertHelper.Decode(mMACAddress), text, 6);
					Array.Copy(DataConvertHelper.Decode(cnonce), 0, text, 6, 16);
					Array.Copy(DataConvertHelper.Decode(mUploadKey), 0, text, 22, 16);
					byte[] digest = new byte[16];
					mCustomMD5.MD5Init();
					mCustomMD5.MD5Update(text, 38);
					mCustomMD5.MD5Final(digest);
					string credential = DataConvertHelper.Encode(digest, 16);

					//random
					byte[] buffer = new byte[16];
					// GetNonZeroBytes makes sure none of the 16 nonce bytes is zero.
					rngCsp.GetNonZeroBytes(buffer);
					mOutSNonce = DataConvertHelper.Encode(buffer, 16);
					string recordBuffer = "<credential>" + credential + "</credential>"
						+ "<snonce>" + mOutSNonce + "</snonce>"
						+ "<transfermode>" + mTransferMode + "</transfermode>"
						+ "<transfermodetimestamp>" + transferModeTimestamp + "</transfermodetimestamp>"
						+ "<upsyncallowed>true</upsyncallowed>";

					soapResponse += string.Format(SOAP_BODY_RESPONSE_FORMAT, "StartSession", recordBuffer);

					// Holds the session values; GetPhotoStatus later adds the file details before
					// handing the tag to the host.
					mAlnoRexCardTransferTag = new AlnoRexCardTransferTag();
					mAlnoRexCardTransferTag.UploadKey = mUploadKey;
					mAlnoRexCardTransferTag.OutSNonce = mOutSNonce;
					mAlnoRexCardTransferTag.MACAddress = mMACAddress;
				}
			}
			// The request's client becomes the current connection; the logging is wrapped so a
			// missing endpoint cannot stop the swap.
			if (tcpClient != null)
			{
				try
				{

					if (mCurrentTcpClient != null)
					{
						LogHelper.Instance.LogInfo("oldCurrentTcplient = " + mCurrentTcpClient.Client.RemoteEndPoint.ToString());
					}
					LogHelper.Instance.LogInfo("currentTcplient = " + tcpClient.Client.RemoteEndPoint.ToString());
				}
				catch
				{ }
				mCurrentTcpClient = tcpClient;
			}
			soapResponse += SOAP_ENVELOPE_END;
			string outputBuffer = string.Empty;
			outputBuffer += CreateResponseHeaders(soapResponse.Length);
			outputBuffer += soapResponse;
			mHttpOutputBuffer = outputBuffer;
		}

		/// <summary>
		/// Callers use character positions in the returned string as byte positions in the list, as
		/// with the RemoveRange calls after IndexOf.
		/// </summary>
		private string ConvertBytesArray2String(ArrayList arrayList)
		{
			byte[] bufferArray = arrayList.ToArray(typeof(byte)) as byte[];
			return Encoding.Default.GetString(bufferArray);
		}

		private string ConvertBytesArray2StringAsic(ArrayList arrayList)
		{
			byte[] bufferArray = arrayList.ToArray(typeof(byte)) as byte[];
			return Encoding.Default.GetString(bufferArray);
		}

		/// <summary>
		/// Works in two phases. Until the file data start is known, bytes are gathered and searched
		/// for a boundary. After that, chunks go to the spool file until the declared size is
		/// reached; then the integrity-digest part is searched for, its digest read, and the
		/// trailing part removed before the final write and FinishedReceivingUpload.
		/// </summary>
		private string ReceivedUploadData(byte[] receiveData, int receiveLength)
		{
			bool firstTimeTransfer = mFileSize == 0;
			bool finished = false;
			if (mMultipartFormFileOffset < 0)
			{
				LogHelper.Instance.LogDebug("mMultipartFormFileOffset = " + mMultipartFormFileOffset);
				LogHelper.Instance.LogDebug("receiveLength = " + receiveLength);
				// Search pattern; with boundary "xyz" it is "--xyz\r\n", 7 characters.
				string boundaryString = "--" + mMultipartBoundaryString + "\r\n";
				
				int offset = -1;

				mMutipartBuffer.AddRange(receiveData);
				string rawUploadString = ConvertBytesArray2String(mMutipartBuffer);

				// A boundary at position 0 is accepted as is. Elsewhere it must follow "\r\n" and
				// be followed at once by the FILENAME header; at position 1 the Substring call
				// throws and the match is skipped.
				while ((offset = rawUploadString.IndexOf(boundaryString, offset + 1)) != -1)
				{
					bool matched = false;
					if (offset == 0)
					{
						matched = true;
					}
					else
					{
						try
						{
							if (rawUploadString.Substring(offset - 2, 2).Equals("\r\n")
								&& rawUploadString.IndexOf(HTTP_MULTIPART_FILENAME_HEADER, offset) == offset + mMultipartBoundaryString.Length + 4)
							{
								matched = true;
							}
						}
						catch
						{ }
					}

					if (matched)
					{
						// If the part headers are not complete yet, the offset stays -1, and the
						// next call appends its chunk and repeats the whole search.
						int endOfPartHeaders = rawUploadString.IndexOf("\r\n\r\n", offset);
						if (endOfPartHeaders != -1)
						{
							mMultipartFormFileOffset = endOfPartHeaders + 4;
						}
						LogHelper.Instance.LogDebug("match mMultipartFormFileOffset = " + mMultipartFormFileOffset);
						break;
						
					}
				}
				

				if (mMultipartFormFileOffset < 0)
				{
					return string.Empty;
				}

				LogHelper.Instance.LogInfo("Located SOAP request in multipart content");

				mMutipartBuffer.RemoveRange(0, mMultipartFormFileOffset);
				// Example: spool offset 0, Content-Length 10000, data start 150 gives 9850.
				mExpectedUploadLength = (int)(mSpoolFileOffset + mHttpContentLength - mMultipartFormFileOffset);
				ReceivedUploadHeader();

				// Bytes left after the part headers become this call's data, and the holding
				// buffer is emptied.
				receiveData = mMutipartBuffer.ToArray(typeof(byte)) as byte[];
				receiveLength = receiveData.Length;

				if (firstTimeTransfer)
				{
					string str = ConvertBytesArray2String(mMutipartBuffer);
					LogHelper.Instance.LogDebug("!!!!!!!!!!!");
					LogHelper.Instance.LogDebug(str);
				}
				mMutipartBuffer.Clear();
			}

			// Reached when neither GetPhotoStatus nor a restored tag supplied a size; fault code 5
			// is sent.
			if (mFileSize == 0)
			{
				ResponseFailed(mCurrentTcpClient, string.Format(SOAP_BODY_FAULT, 5, "ReceivedUploadData error"));
				return string.Empty;
			}

			// Tail mode starts when this chunk would reach the declared size, or when earlier tail
			// bytes are being held. Example: size 1000000, spool offset 990000, chunk 12000 gives
			// 1002000 >= 1000000.
			if ((mSpoolFileOffset + receiveLength) >= mFileSize || mMutipartBuffer.Count > 0)
			{
				LogHelper.Instance.LogDebug(string.Format("mMultipartBoundaryString = {0}", mMultipartBoundaryString));
				LogHelper.Instance.LogInfo(string.Format("mSpoolFileOffset = {0} receiveLength = {1}, total = {2}, mFileSize = {3}", mSpoolFileOffset, receiveLength, mSpoolFileOffset + receiveLength, mFileSize));
				string boundaryString = "--" + mMultipartBoundaryString + "\r\n";

				int offset = -1;

				// Held bytes come first and the new chunk follows, so the combined order matches
				// the order received.
				ArrayList multipartData = new ArrayList(mMutipartBuffer);
				multipartData.AddRange(receiveData);
				string multipartString = ConvertBytesArray2StringAsic(multipartData);
				LogHelper.Instance.LogDebug(string.Format("mMutlipartBufferStr = {0} ", multipartString));

				// The digest part's boundary must follow "\r\n" and be followed at once by the
				// INTEGRITYDIGEST header.
				while ((offset = multipartString.IndexOf(boundaryString, offset + 1)) != -1)
				{
					if (multipartString.Substring(offset - 2, 2).Equals("\r\n")
						&& multipartString.IndexOf(HTTP_MULTIPART_INTEGRITYDIGEST_HEADER, offset) == offset + mMultipartBoundaryString.Length + 4)
					{
						 LogHelper.Instance.LogDebug("ReceivedUploadData Break");
						break;
					}
				}
				LogHelper.Instance.LogDebug(string.Format("offset = {0} ", offset));
				bool receiveOnlyData = false;
				// No digest part yet: the whole chunk is held in mMutipartBuffer instead of being
				// written, and is searched again with the next chunk.
				if (offset == -1 && multipartData.Count > 0)
				{
					receiveOnlyData = true;
				}
				
				if (receiveOnlyData)
				{
					LogHelper.Instance.LogDebug("Receiver Only Data !!!!!!!!!!!!!!!!!!");
					string rawUploadString = ConvertBytesArray2String(multipartData);
					LogHelper.Instance.LogDebug(rawUploadString);
					mMutipartBuffer.AddRange(receiveData);
					return string.Empty;
				}

				// Length of "--", boundary, "\r\n", the disposition header and the blank line, so
				// offset + skip is the first digest character; 32 characters must be available.
				int skip = "--".Length + mMultipartBoundaryString.Length
					+ "\r\n".Length + HTTP_MULTIPART_INTEGRITYDIGEST_HEADER.Length + "\r\n\r\n".Length;

				LogHelper.Instance.LogDebug(string.Format("offset = {0} skip = {1} mMutlipartBufferStr Length = {2} mMutipartBuffer count = {3}",offset, skip, multipartString.Length, mMutipartBuffer.Count));
				if ((offset + skip + 32) > multipartString.Length)
				{
					return string.Empty;
				}

				LogHelper.Instance.LogInfo("Located integrity digest in multipart content");

				mInIntegrityDigest = multipartString.Substring(offset + skip, 32);
				LogHelper.Instance.LogInfo(string.Format("mInIntegrityDigest = {0} ", mInIntegrityDigest));
				
				// The cut starts at the "\r\n" before the boundary. Example: combined length 5000
				// with the boundary at 4900 drops 102 bytes and keeps 4898 file bytes.
				int integrityDigestOffset = offset - "\r\n".Length;
				int removeLength = multipartString.Length - integrityDigestOffset;
				multipartString = multipartString.Remove(integrityDigestOffset);

				multipartData.RemoveRange(multipartData.Count - removeLength, removeLength);
				receiveData = multipartData.ToArray(typeof(byte)) as byte[];
				receiveLength = receiveData.Length;

				mMutipartBuffer.Clear();
				finished = true;
			}

			// The write and the digest update share the mCustomMD5 lock. The progress callback
			// runs before the write, so it reports the offset from before this chunk.
			if (receiveLength > 0)
			{
				lock (mCustomMD5)
				{
					using (FileStream spoolStream = File.Open(mSpoolFileName, FileMode.Append, FileAccess.Write))
					{
						 if (UIActivate)
						 {

							 mCardMediaRecipientDelegate.CardTransferredData(mHost.CurrentMobiCardData, mDelegateProgressId, GetSpoolProgress(), null);
						 }
						 spoolStream.Write(receiveData, 0, receiveData.Count());
						 spoolStream.Flush();
						 mSpoolFileOffset += receiveData.Count();
					}
				}
				
				// Only whole 512-byte blocks are fed; a partial block at the end waits for later
				// bytes, because the returned offset stops at the last full block.
				mComputeSpoolOffset = ComputeSpoolFileInterDigest(mSpoolFileName, mComputeSpoolOffset);

				// Once 262144 bytes are spooled, EXIF is read once from the start of the first tar
				// entry, and the upload record's date and the UI thumbnail are updated.
				if (!bThumbnailExtractionAttempted && mSpoolFileOffset >= 262144)
				{
					bThumbnailExtractionAttempted = true;
					ExifDataFromSpoolFile();
					updateCardUpload(mCardUpload, mExifData);

					if (mExifData != null && mExifData.ThumbImageTag != null)
					{
						if (UIActivate)
						{
						 mCardMediaRecipientDelegate.CardTransferredData(mHost.CurrentMobiCardData, mDelegateProgressId, GetSpoolProgress(), mExifData.ThumbImageTag);
						}
					}

					LogHelper.Instance.LogInfo("Attempted embedded thumbnail extraction");
				}
			}

			// Both timers stop before the final response goes out, so neither can fire against the
			// finished transfer.
			if (finished)
			{
					StopExpireTimer();
					StopTimeoutTimer();
					FinishedReceivingUpload();
			}

			return string.Empty;
		}

		private void PrintData()
		{
			LogHelper.Instance.LogDebug("*******mMutipartBuffer count =" + mMutipartBuffer.Count);
			string rawUploadString = ConvertBytesArray2String(mMutipartBuffer);
			LogHelper.Instance.LogDebug(rawUploadString);

		}
		/// <summary>
		/// Checks that the MAC matches the one stored by StartSession (otherwise fault 4), that
		/// name, size and a 32-character signature are present (otherwise fault 2), and that the
		/// client credential is correct (otherwise fault 5). It then answers with a file ID and the
		/// offset the card should resume from.
		/// </summary>
		private void ReceivedGetPhotoStatusRequest(XmlDocument xmlDocument)
		{
			string outputBuffer = string.Empty;
			string credential = null;
			bool macChanged = false;
			outputBuffer += XML_DOC;
			outputBuffer += SOAP_ENVELOPE_BEGIN;
			XmlNode root = xmlDocument.DocumentElement;
			XmlNamespaceManager ns = new XmlNamespaceManager(xmlDocument.NameTable);
			ns.AddNamespace("SOAP-ENV", "http://schemas.xmlsoap.org/soap/envelope/");
			ns.AddNamespace("ns1", "AlnoRex/SOAP/EyeFilm");
			XmlNode node = GetXmlNode(root, "macaddress");
			if (node == null || node.InnerText.CompareTo(this.mMACAddress) != 0)
			{
				macChanged = true;
			}

			node = GetXmlNode(root, "credential");
			if (node != null)
			{
				credential = node.InnerText;
			}

			node = GetXmlNode(root, "filename");
			if (node != null)
			{
				mInFileName = node.InnerText;
			}

			node = GetXmlNode(root, "filesize");
			if (node != null)
			{
				mFileSize = System.Convert.ToInt64(node.InnerText);
			}

			node = GetXmlNode(root, "filesignature");
			if (node != null)
			{
				mInFileSignature = node.InnerText;
			}

			node = GetXmlNode(root, "flags");
			if (node != null)
			{
				mInFlags = System.Convert.ToInt32(node.InnerText);
			}
			LogHelper.Instance.LogDebug(string.Format("fileSize = {0}, filename={1}", mFileSize, mInFileName));
			if (macChanged)
			{
				outputBuffer += string.Format(SOAP_BODY_FAULT, 4, "Card MAC address changed during authentication");
				SetHeaderValue("Connection", "Close");
			}
			else if (mInFileName == string.Empty || mFileSize <= 0 || mInFileSignature == string.Empty || mInFileSignature.Length != 32)
			{
				outputBuffer += string.Format(SOAP_BODY_FAULT, 2, "Missing or invalid parameters");
				SetHeaderValue("Connection", "Close");
			}
			else
			{
				// Everything from the first ".tar" on is removed, e.g. "IMG_0001.JPG.tar" becomes
				// "IMG_0001.JPG".
				int tarIndex = mInFileName.IndexOf(".tar");

				if (tarIndex != -1)
				{
					mInFileName = mInFileName.Substring(0, tarIndex);
				}

				if (!mInFileName.ToLower().EndsWith(".jpg"))
				{
					bThumbnailExtractionAttempted = true;
				}

				// Expected credential = MD5 over 6 MAC bytes, 16 upload-key bytes and 16
				// server-nonce bytes; this order differs from the StartSession credential.
				byte[] text = new byte[38];
				Array.Copy(DataConvertHelper.Decode(mMACAddress), text, 6);
				Array.Copy(DataConvertHelper.Decode(mUploadKey), 0, text, 6, 16);
				Array.Copy(DataConvertHelper.Decode(mOutSNonce), 0, text, 22, 16);
				byte[] digest = new byte[16];
				mCustomMD5.MD5Init();
				mCustomMD5.MD5Update(text, 38);
				mCustomMD5.MD5Final(digest);
				string expectedCredential = DataConvertHelper.Encode(digest, 16);

				if (!expectedCredential.Equals(credential))
				{
					outputBuffer += string.Format(SOAP_BODY_FAULT, 5, "Incorrect client credential provided");
					SetHeaderValue("Connection", "Close");
				}
				else
				{
					// Starts the running spool digest; every later block update and the final
					// upload-key step build on this init.
					mCustomMD5.MD5Init();
					// The spool file is named after the file signature inside the MAC's incoming
					// folder, so resends of the same file find the same spool.
					mSpoolFileName = Path.Combine(DBFolderManager.GetIncomingFolder(mMACAddress), Path.GetFileName(mInFileSignature));
					mCardUpload = AlnoRexCardUploadManager.Instance.CardUploadBySignature(mInFileSignature);
					if (mCardUpload != null)
					{
						// The card asks for delivery bits the stored record lacks, so the file is
						// taken again for those destinations only.
						if ((mInFlags & ~mCardUpload.Flags & (AlnoRexCardReceiver.ALNOREX_UPLOAD_FLAG_DELIVER_ONLINE | AlnoRexCardReceiver.ALNOREX_UPLOAD_FLAG_DELIVER_DESKTOP | AlnoRexCardReceiver.ALNOREX_UPLOAD_FLAG_DELIVER_ALNOREX_VIEW)) != 0)
						{
							LogHelper.Instance.LogWarn(string.Format("Receiving previously-recorded file \"{0}\" (ID {1}) from {2} for new destinations", mInFileName, mCardUpload.FileID, mMACAddress));

							mSpoolFileOffset = 0;

							if (File.Exists(mSpoolFileName))
							{
								try
								{
									FileInfo spoolFileInfo = new FileInfo(mSpoolFileName);
									mSpoolFileOffset = spoolFileInfo.Length;
								}
								catch
								{ }
							}

							if (mSpoolFileOffset != mCardUpload.FileSize)
							{
								// Rounds down to a multiple of 4096, e.g. 10000 becomes 8192, and
								// truncates the file so the card resends from that offset.
								long truncateOffset = mSpoolFileOffset & -4096L;

								if (mSpoolFileOffset != truncateOffset)
								{
									mSpoolFileOffset = truncateOffset;

									try
									{
										using (FileStream truncateStream = new FileStream(mSpoolFileName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
										{
											truncateStream.SetLength(mSpoolFileOffset);
										}
									}
									catch
									{ }
								}
							}

							// Drops destinations the record already has, so only new deliveries
							// are flagged.
							mInFlags &= ~(mCardUpload.Flags & (AlnoRexCardReceiver.ALNOREX_UPLOAD_FLAG_DELIVER_ONLINE | AlnoRexCardReceiver.ALNOREX_UPLOAD_FLAG_DELIVER_DESKTOP | AlnoRexCardReceiver.ALNOREX_UPLOAD_FLAG_DELIVER_ALNOREX_VIEW));

							// Kept spool bytes are fed into the new digest so the final digest
							// covers the whole file.
							if (mSpoolFileOffset > 0)
							{
								mComputeSpoolOffset = ComputeSpoolFileInterDigest(mSpoolFileName, 0);
							}
						}
						else
						{
							LogHelper.Instance.LogWarn(string.Format("Suppressing previously-recorded file \"{0}\" (ID {1}) from {2} as a duplicate", mInFileName, mCardUpload.FileID, mMACAddress));

							// Duplicate: no flags, and the offset equals the size, so the card is
							// told nothing is left to send and no tag is registered.
							mInFlags = 0;
							mSpoolFileOffset = mFileSize;
						}
					}
					else
					{
						var mediaType = AlnoRexCloud.Utilities.Utility.GetMediaType(mInFileName);
						// New upload: a record is created, any old spool file is deleted and the
						// resume offset is 0.
						mCardUpload = AlnoRexCardUploadManager.Instance.AddCardUpload(mInFileSignature, mMACAddress, mFileSize, mInFileName, 0, 0, mSpoolFileName, (int)mediaType);
						mSpoolFileOffset = 0;
						DBFolderManager.DeleteFile(mSpoolFileName);
						try
						{
							LogHelper.Instance.LogDebug("Create SpoolFile  = " + mSpoolFileName);
						}
						catch
						{ }
					}

					string recordBuffer = string.Empty;
					recordBuffer = "<fileid>" + mCardUpload.FileID + "</fileid>" + "<offset>" + mSpoolFileOffset + "</offset>" + "<mode>" + 0 + "</mode>";

					outputBuffer += string.Format(SOAP_BODY_RESPONSE_FORMAT, "GetPhotoStatus", recordBuffer);
					
					// The tag is only handed to the host while data remains, so a later connection
					// can restore it in ReceivedUploadHeader.
					if (mSpoolFileOffset != mFileSize)
					{
						mAlnoRexCardTransferTag.SpoolFileName = mSpoolFileName;
						mAlnoRexCardTransferTag.Filesignature = mInFileSignature;
						mAlnoRexCardTransferTag.FileSize = mFileSize;
						mAlnoRexCardTransferTag.SpoolFileOffset = mSpoolFileOffset;
						mAlnoRexCardTransferTag.InFlags = mInFlags;
						mAlnoRexCardTransferTag.InFileName = mInFileName;
						mHost.AddAlnoRexCardTransferTag(mAlnoRexCardTransferTag);
					}
					if (UIActivate)
					{
						mCardMediaRecipientDelegate.ResetCardTransferredData(mHost.CurrentMobiCardData, mDelegateProgressId, GetSpoolProgress());
					}
				}
			}
			outputBuffer += SOAP_ENVELOPE_END;
			string httpOutputBuffer = string.Empty;
			httpOutputBuffer += CreateResponseHeaders(outputBuffer.Length);
			httpOutputBuffer += outputBuffer;
			mHttpOutputBuffer = httpOutputBuffer;
		}
		/// <summary>
		/// Finalizes an upload. With no delivery bits it counts as finished without checking.
		/// Otherwise it verifies the digest, extracts the tar, hands the file to the delegate and
		/// records the flags. In all cases it answers UploadPhoto with a success flag, closes the
		/// connection, returns to IDLE and drops the client reference.
		/// </summary>
		private void FinishedReceivingUpload()
		{
			bool finished = false;
			try
			{
				if (mAlnoRexCardTransferTag != null)
				{
					mHost.RemoveAlnoRexCardTransferTag(mAlnoRexCardTransferTag.Filesignature);
				}
				LogHelper.Instance.LogDebug("FinishedReceivingUpload 1 mInFlags = " + mInFlags);
				if ((mInFlags & (AlnoRexCardReceiver.ALNOREX_UPLOAD_FLAG_DELIVER_ONLINE | AlnoRexCardReceiver.ALNOREX_UPLOAD_FLAG_DELIVER_DESKTOP | AlnoRexCardReceiver.ALNOREX_UPLOAD_FLAG_DELIVER_ALNOREX_VIEW)) == 0)
				{
					finished = true;
				}
				else
				{
					LogHelper.Instance.LogDebug("FinishedReceivingUpload 2");
					if (UIActivate)
					{
						mCardMediaRecipientDelegate.CardTransferredData(mHost.CurrentMobiCardData, mDelegateProgressId, 100, null);
					}
					LogHelper.Instance.LogDebug("FinishedReceivingUpload 3");
					if (!bThumbnailExtractionAttempted)
					{
						bThumbnailExtractionAttempted = true;
						ExifDataFromSpoolFile();
						updateCardUpload(mCardUpload, mExifData);
						
						if (mExifData != null && mExifData.ThumbImageTag != null)
						{
							if (UIActivate)
							{
							  mCardMediaRecipientDelegate.CardTransferredData(mHost.CurrentMobiCardData, mDelegateProgressId, GetSpoolProgress(), mExifData.ThumbImageTag);
							}
						}

						LogHelper.Instance.LogInfo("Attempted embedded thumbnail extraction");
					}
					LogHelper.Instance.LogDebug("FinishedReceivingUpload 4");
					// Appends the upload key to the running MD5 and finalizes it, so it must run
					// only once per MD5Init.
					string expectedIntegrityDigest = FinishComputeSpoolFileDigest(mUploadKey);
					LogHelper.Instance.LogInfo(string.Format("inIntegrityDigest= {0}, expectedIntegrityDigest = {1}", mInIntegrityDigest, expectedIntegrityDigest));

					if (!mInIntegrityDigest.Equals(expectedIntegrityDigest))
					{
						LogHelper.Instance.LogError("Received spool file failed integrity check");
						// If the running digest does not match, a full recompute from the spool
						// file is tried before the file is rejected.
						expectedIntegrityDigest =  ComputeSpoolFileDigest(mSpoolFileName);
						LogHelper.Instance.LogInfo("recalulate Received spool file expectedIntegrityDigest =" + expectedIntegrityDigest);
					}

					if (!mInIntegrityDigest.Equals(expectedIntegrityDigest))
					{
						LogHelper.Instance.LogError("Received spool file failed integrity check2");
						// On a second mismatch the spool file is deleted and the reply reports
						// success 0.
						DBFolderManager.DeleteFile(mSpoolFileName);
					}
					else 
					{
						LogHelper.Instance.LogInfo("Received spool file passed integrity check");
						string deliverPathname = UntarSpoolFileToDirectory(mSpoolFileName, mInFileName, mMACAddress);

						if (deliverPathname.Length == 0)
						{
							LogHelper.Instance.LogError("Contents could not be extracted from received spool file");
						}
						else
						{
							LogHelper.Instance.LogInfo(string.Format("Contents extracted from received spool file"));
						

							lock (this)
							{
								if (mCardMediaRecipientDelegate != null)
								{
									// A non-empty returned path counts as delivered. The flags
									// become DESKTOP|VIEW, which markFinisiedUpload ORs into the
									// stored record.
									string newDeliverPathname = mCardMediaRecipientDelegate.CardDeliveredMedia(deliverPathname, mSpoolFileName, mMACAddress, mInFlags, mCardUpload.DateTime);

									if (newDeliverPathname.Length > 0)
									{
										finished = true;
										mCardUpload.FilePath = newDeliverPathname;
										mInFlags = AlnoRexCardReceiver.ALNOREX_UPLOAD_FLAG_DELIVER_DESKTOP | AlnoRexCardReceiver.ALNOREX_UPLOAD_FLAG_DELIVER_ALNOREX_VIEW;
									}
									else
									{
										mInFlags = 0;
										finished = false;
									}
								}
								else
								{
									// Without a delegate the upload still counts as finished, and
									// the requested flags are recorded unchanged.
									finished = true;
								}
							}

							if (finished)
							{
								markFinisiedUpload();
							}
						}
					}
				}

				if (mCardMediaRecipientDelegate != null)
				{
					if (UIActivate)
					{
						mCardMediaRecipientDelegate.ResetCardTransferredData(mHost.CurrentMobiCardData, mDelegateProgressId, GetSpoolProgress());
					}


					// The delegate is told about the end of the transfer on success and on failure
					// alike.
					mCardMediaRecipientDelegate.CardFinishedTransfer(mCardUpload, finished);
				}
			}
			catch (Exception e)
			{
				// Exceptions are only logged; the reply below still goes out, with success 0
				// unless finished was already set.
				LogHelper.Instance.LogError(e.ToString());
			}
			string recordBuffer = string.Empty;
			recordBuffer += XML_DOC;
			recordBuffer += SOAP_ENVELOPE_BEGIN;

			int successInt = finished ? 1 : 0;
			string successTag = string.Format("<success>{0}</success>", successInt);
			recordBuffer += string.Format(SOAP_BODY_RESPONSE_FORMAT, "UploadPhoto", successTag);
			recordBuffer += SOAP_ENVELOPE_END;
			
			
			SetHeaderValue("Connection", "Close");
			
			string outputBuffer = string.Empty;
			outputBuffer += CreateResponseHeaders(recordBuffer.Length);
			outputBuffer += recordBuffer;
			mHost.PostOutPut(mCurrentTcpClient, outputBuffer);
			mHost.CurrentMobiCardData.StartLastphotoDetectTimer();

			mHttpRequestStatus = HTTPREQUESTSTATUS.HTTP_REQUEST_STATE_IDLE;
			mHttpInputBuffer.Clear();
			mCurrentTcpClient = null;
		}

		/// <summary>
		/// Sets the record's date from EXIF only when both the record and the EXIF data exist.
		/// </summary>
		private void updateCardUpload(AlnoRexCardUpload card, ExifData data)
		{
			if (card != null && data != null)
			{
				card.DateTime = ExifDateTime2DateTime(data.DateTimeTag);
			}
		}

		/// <summary>
		/// Splits on ':' and ' ' into six fields in the order year, month, day, hour, minute,
		/// second. A null string, too few fields or bad numbers fall back to the current local
		/// time. The result is formatted "yyyy-MM-dd HH:mm:ss".
		/// </summary>
		private string ExifDateTime2DateTime(string exifDate)
		{
			DateTime dateTime = DateTime.Now;

			try
			{
				string[] dateComponents = exifDate.Split(new string[] { ":", " " }, StringSplitOptions.None);
				dateTime = new DateTime(int.Parse(dateComponents[0]), int.Parse(dateComponents[1]), int.Parse(dateComponents[2]), int.Parse(dateComponents[3]), int.Parse(dateComponents[4]), int.Parse(dateComponents[5]));
			}
			catch
			{

			}

			return dateTime.ToString("yyyy-MM-dd HH:mm:ss");
		}

		/// <summary>
		/// ORs the delivered flags into the record, so earlier destinations are kept, then saves
		/// it.
		/// </summary>
		private void markFinisiedUpload()
		{
			mCardUpload.Flags = mCardUpload.Flags | mInFlags;
			AlnoRexCardUploadManager.Instance.UpdateWithCardUpload(mCardUpload);
		}

		/// <summary>
		/// Every tar entry is written to the same path named after fileName, so with several
		/// entries the last one remains. Any exception returns an empty path, which callers treat
		/// as a failed extraction.
		/// </summary>
		private string UntarSpoolFileToDirectory(string spoolFileName, string fileName, string macAddress)
		{
			string deliverPathname = string.Empty;
			deliverPathname = Path.Combine(DBFolderManager.GetDeliverFolder(macAddress), Path.GetFileName(fileName));
			try
			{
				using (FileStream spoolFileStream = File.OpenRead(spoolFileName))
				{
					TarInputStream tarInputStream = new TarInputStream(spoolFileStream);
					TarEntry entry = tarInputStream.GetNextEntry();
					while(entry != null)
					{
						
						string entryName = entry.Name;
						const int BUFFER_SIZE = 4096;
						byte[] buffer = new byte[BUFFER_SIZE];
						using (FileStream streamWriter = File.Create(deliverPathname))
						{
							StreamUtils.Copy(tarInputStream, streamWriter, buffer);
						}
						entry = tarInputStream.GetNextEntry();
					}
				}
			}
			catch
			{
				deliverPathname = string.Empty;
			}

			return deliverPathname;
		}

		/// <summary>
		/// Response-control values such as Connection share the dictionary with request headers
		/// until the IDLE reset clears it.
		/// </summary>
		private void SetHeaderValue(string key, string value)
		{
			if (!mHttpHeads.ContainsKey(key))
			{
				mHttpHeads.Add(key, string.Empty);
			}
			mHttpHeads[key] = value;
		}

		private string CreateResponseHeaders(int contentLength, string contentType)
		{
			string httpOutputBuffer = string.Empty;

			string connectionHeader = mHttpHeads.ContainsKey("Connection") ? mHttpHeads["Connection"] : null;
			// Keep-alive only when a Connection value exists and lacks "close"; otherwise the
			// value is nulled, and later calls before the reset still choose close.
			bool connectionKeepAlive = !(connectionHeader == null || connectionHeader.ToLower().IndexOf("close") != -1);

			if (!connectionKeepAlive)
			{
				SetHeaderValue("Connection", null);
			}

			httpOutputBuffer += HTTP_RESPONSE_200;

			if (!string.IsNullOrEmpty(mHost.AppName))
			{
				httpOutputBuffer += string.Format("Server: {0}\r\n", mHost.AppName);
			}

			if (connectionKeepAlive)
			{
				httpOutputBuffer += HTTP_CONNECTION_KEEP_ALIVE_HEADER;
			}
			else
			{
				httpOutputBuffer += HTTP_CONNECTION_CLOSE_HEADER;
			}

			DateTime now = DateTime.UtcNow;
			// "R" gives the RFC 1123 date format, applied to UTC time.
			httpOutputBuffer += string.Format("Date: {0}\r\n", now.ToString("R"));

			if (contentType == null)
			{
				httpOutputBuffer += HTTP_CONTENT_TYPE_HEADER;
			}
			else
			{
				httpOutputBuffer += string.Format("Content-Type: {0}\r\n", contentType);
			}

			// Content-Length counts string characters and is left out when the value is 0.
			if (contentLength > 0)
			{
				httpOutputBuffer += string.Format("Content-Length: {0}\r\n", contentLength);
			}

			httpOutputBuffer += "\r\n";

			return httpOutputBuffer;
		}

		/// <summary>
		/// Reads up to 262144 bytes of the first tar entry and writes the full 262144-byte buffer
		/// to a side file named spool plus "temp", zero-padded if the read was shorter. The EXIF
		/// reader then parses that file. Parse errors are ignored; I/O errors while opening
		/// propagate.
		/// </summary>
		private void ExifDataFromSpoolFile()
		{
			using (var spoolFileStream = new FileStream(mSpoolFileName, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				using (var tarInputStream = new TarInputStream(spoolFileStream))
				{
					TarEntry entry = tarInputStream.GetNextEntry();
					byte[] buffer = new byte[262144];
					tarInputStream.Read(buffer, 0, buffer.Length);
					using (var streamWriter = new FileStream(mSpoolFileName + "temp", FileMode.Create, FileAccess.ReadWrite))
					{
						streamWriter.Write(buffer, 0, buffer.Length);
						streamWriter.Flush();
					}
					try
					{
						mExifData = ExifDataHelper.ReadExifData(mSpoolFileName + "temp", true);
					}
					catch
					{ }
				}
			}
		}

		/// <summary>
		/// Integer percentage, e.g. 512000 of 2048000 bytes gives 25.
		/// </summary>
		private int GetSpoolProgress()
		{
			return (int)((mSpoolFileOffset * 100) / mFileSize);
		}

		private string FinishComputeSpoolFileDigest(string uploadKeyStr)
		{
			byte[] buffer = new byte[16];
			byte[] uploadKey = DataConvertHelper.Decode(uploadKeyStr);
			mCustomMD5.MD5Update(uploadKey, 16);
			mCustomMD5.MD5Final(buffer);
			string md5Digest = DataConvertHelper.Encode(buffer, 16);
			LogHelper.Instance.LogInfo("md5Digest = " + md5Digest);
			return md5Digest;
		}


		/// <summary>
		/// Reads whole 512-byte blocks from offset and feeds the two bytes from BitConverter for
		/// each block's 16-bit checksum into the shared MD5. It returns the offset after the last
		/// full block, e.g. offset 0 on a 1300-byte file feeds two blocks and returns 1024. I/O
		/// errors end the loop quietly.
		/// </summary>
		public long ComputeSpoolFileInterDigest(string fileName, long offset)
		{
			lock (mCustomMD5)
			{
				try
				{
					using (FileStream fileStream = File.OpenRead(fileName))
					{
						fileStream.Seek(offset, SeekOrigin.Begin);
						while (true)
						{
							byte[] block = new byte[512];

							if (fileStream.Read(block, 0, 512) < 512)
							{
								break;
							}
							offset += 512;
							byte[] digestBuffer = BitConverter.GetBytes(InternetCheckSum512Bytes(block, 512));
							mCustomMD5.MD5Update(digestBuffer, 2);
						}
					}

				}
				catch
				{ }

				return offset;
			}
		}

		/// <summary>
		/// Re-initializes the shared MD5, feeds every full block from the start of the file,
		/// appends the upload key and finalizes, which replaces the running digest.
		/// </summary>
		public string ComputeSpoolFileDigest(string fileName)
		{
			mCustomMD5.MD5Init();
			int times = 0;
			try
			{
				using (FileStream fileStream = File.OpenRead(fileName))
				{
					while (true)
					{
						byte[] block = new byte[512];

						if (fileStream.Read(block, 0, 512) < 512)
						{
							break;
						}
						times++;
						byte[] digestBuffer = BitConverter.GetBytes(InternetCheckSum512Bytes(block, 512));
						mCustomMD5.MD5Update(digestBuffer, 2);
					}
				}

			}
			catch
			{ }

			byte[] buffer = new byte[16];
			byte[] uploadKey = DataConvertHelper.Decode(mUploadKey);
			mCustomMD5.MD5Update(uploadKey, 16);
			mCustomMD5.MD5Final(buffer);
			string md5Digest = DataConvertHelper.Encode(buffer, 16);
			LogHelper.Instance.LogInfo("md5Digest = " + md5Digest);
			return md5Digest;
		}

		/// <summary>
		/// One's-complement 16-bit sum of little-endian byte pairs, folded twice and inverted. 256
		/// words of at most 0xFFFF stay within uint. Example: bytes 0x01, 0x02, then zeros give a
		/// sum of 0x0201 and a result of 0xFDFE.
		/// </summary>
		private ushort InternetCheckSum512Bytes(byte[] bytes, int length)
		{
			uint sum = 0;
			int index = 0;

			while (length > 1)
			{
				sum += (ushort)(bytes[index] + (bytes[index + 1] << 8));
				index += 2;
				length -= 2;
			}

			if (length == 1)
			{
				sum += bytes[index];
			}

			sum = (sum >> 16) + (sum & 0xffff);
			return (ushort)(~((sum >> 16) + (sum & 0xffff)));
		}

		/// <summary>
		/// The default content type is the text/xml UTF-8 header.
		/// </summary>
		private string CreateResponseHeaders(int length)
		{
			return CreateResponseHeaders(length, null);
		}

		private static AsyncTcpServer mServer = null;

		private void ExtractHeaderFromString(string headersString)
		{
			foreach (string s in headersString.Split(new string[] { "\r\n" }, StringSplitOptions.None))
			{
				string[] keyValue = s.Split(new string[] { ":" }, StringSplitOptions.None);
				if (keyValue.Length >= 2)
				{
					if (!mHttpHeads.ContainsKey(keyValue[0]))
					{
						mHttpHeads.Add(keyValue[0], string.Empty);
					}
					string value = keyValue[1];
					for (int i = 2; i < keyValue.Length; i++)
					{
						value += ":" + keyValue[i].Trim();
					}
					mHttpHeads[keyValue[0]] = value.Trim();
				}
				else
				{
					keyValue = s.Split(new string[] { " " }, StringSplitOptions.None);
					if (keyValue.Length >= 2)
					{
						if (keyValue[0].ToUpper().Equals("POST") || keyValue[0].ToUpper().Equals("GET"))
						{
							if (!mHttpHeads.ContainsKey(keyValue[0]))
							{
								mHttpHeads.Add(keyValue[0], string.Empty);
							}
							mHttpHeads[keyValue[0]] = keyValue[1];
						}

					}
				}
			}
		}

		/// <summary>
		/// Depth-first search that returns the first node whose Name equals name; Name includes any
		/// namespace prefix, so prefixed elements only match by their full qualified name.
		/// </summary>
		private XmlNode GetXmlNode(XmlNode root, String name)
		{
			XmlNode targetNode = null;
			foreach (XmlNode node in root.ChildNodes)
			{
				if (node.Name.Equals(name))
				{
					targetNode = node;
				}
				else
				{
					targetNode = GetXmlNode(node, name);
				}

 				if (targetNode != null)
				{
					break;
				}
			}
			return targetNode;
		}

		/// <summary>
		/// Wraps the given body in a SOAP envelope, forces Connection: Close and posts at once to
		/// the given client. The parse state is left unchanged.
		/// </summary>
		private void ResponseFailed(TcpClient tcpClient, string reason)
		{
			string outputBuffer = string.Empty;
			outputBuffer += XML_DOC;
			outputBuffer += SOAP_ENVELOPE_BEGIN;
			outputBuffer += reason;
			SetHeaderValue("Connection", "Close");
			outputBuffer += SOAP_ENVELOPE_END;
			string httpOutputBuffer = string.Empty;
			httpOutputBuffer += CreateResponseHeaders(outputBuffer.Length);
			httpOutputBuffer += outputBuffer;
			mHost.PostOutPut(tcpClient, httpOutputBuffer);
		}

		private System.Timers.Timer mTranferExpireTimer = new System.Timers.Timer();
		private System.Timers.Timer mConnectTimeoutTimer = new System.Timers.Timer();
		/// <summary>
		/// Calling Stop and then Start restarts the full 60-second interval.
		/// </summary>
		private void StartExpireTimer()
		{
			if(mTranferExpireTimer != null)
			{
				mTranferExpireTimer.Stop();
				mTranferExpireTimer.Start();
			}
		}
		private void StopExpireTimer()
		{
			LogHelper.Instance.LogDebug("StopExpireTimer = " + mTranferExpireTimer.GetHashCode());
			if (mTranferExpireTimer != null)
			{
				mTranferExpireTimer.Stop();
			}
		}
		/// <summary>
		/// Restarts the connect timeout from zero.
		/// </summary>
		private void StartTimeoutTimer()
		{
			StopTimeoutTimer();

			LogHelper.Instance.LogDebug("start timeoutTimer = " + mConnectTimeoutTimer.GetHashCode());
			if (mConnectTimeoutTimer != null)
			{
				mConnectTimeoutTimer.Stop();
				mConnectTimeoutTimer.Start();
			}
		}

		private void StopTimeoutTimer()
		{
			try
			{
				if (mConnectTimeoutTimer != null)
				{
					mConnectTimeoutTimer.Stop();
				}
			}
			catch
			{ 
			}
		}
		/// <summary>
		/// Starts the disconnect on another thread, stops both timers, marks the object as not
		/// running, and releases the shared reset event if a StartSession was seen.
		/// </summary>
		public void Close()
		{
			try
			{
				LogHelper.Instance.LogDebug("AlnoRexCardReceiveThread close");
				DisconnectAysnc();
				StopExpireTimer();
				StopTimeoutTimer();
			}
			catch
			{}
			bRunning = false;
			LogHelper.Instance.LogDebug("Thread close");

			if (bLocking)
			{
				AlnoRexCardReceiveAsync.ReceiveTransferResetEvent.Set();
				LogHelper.Instance.LogDebug("ReceiveTransferResetEvent.Set");
			}
		}

		public event EventHandler CloseEvent;

		/// <summary>
		/// The socket shutdown runs on a new thread, so Close returns without waiting for it.
		/// </summary>
		private void DisconnectAysnc()
		{
			Thread disconnectThread = new Thread(DisconnectImpl);
			disconnectThread.Start();
		}

		/// <summary>
		/// Shuts down both directions and disconnects when still connected, then closes the socket,
		/// drops the reference and raises CloseEvent with null arguments. An exception before that
		/// point is logged and CloseEvent is not raised.
		/// </summary>
		private void DisconnectImpl()
		{
			try
			{
				LogHelper.Instance.LogError("DisconnectImpl begin = " );
				if (mCurrentTcpClient != null)
				{
					if (mCurrentTcpClient.Client.Connected)
					{
						LogHelper.Instance.LogError("DisconnectImpl Disconnect = " + mCurrentTcpClient.Client.RemoteEndPoint.ToString());
						mCurrentTcpClient.Client.Shutdown(SocketShutdown.Both);
						mCurrentTcpClient.Client.Disconnect(false);
					}
					LogHelper.Instance.LogError("DisconnectImpl Disconnect 1 ");
					mCurrentTcpClient.Client.Close();
					mCurrentTcpClient = null;
				}

				if (CloseEvent != null)
				{
					CloseEvent(this, null);
				}
			}
			catch (Exception ex)
			{
				LogHelper.Instance.LogError("DisconnectImpl exception = " + ex.ToString());				
			}
		}
	}
}
