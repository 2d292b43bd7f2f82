/*
 * Receives card uploads over TCP. Each connected TcpClient gets its own receive thread, kept in a
 * dictionary, and incoming HTTP bytes are routed to that thread. Clients that error or disconnect
 * are taken out of the dictionary and their thread closed; the last-photo timer starts when the
 * dictionary empties and stops when a client is added. The constructor loads the upload manager's
 * pending list so HandlePendingCard can deliver files that were saved but not yet handed to the
 * recipient delegate. Transfer tags are shared per file signature under a lock.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;

using NordaTor;
using NordaTor.Data;
using QuadeDex.Data;
using Logger;
using QuadeDex.Utilities;

namespace QuadeDex.Core
{
	public class AlnoRexCardReceiveAsync : IAlnoRexCardReceiveHost
	{
		/// <summary>
		/// Created signaled, so the first wait on it passes without blocking; it is static, so
		/// every instance shares the one event.
		/// </summary>
		private static AutoResetEvent mReceiveTransferResetEvent = new AutoResetEvent(true);

		private QuadeDex.Data.CardMediaRecipientDelegate mCardMediaRecipientDelegate;

		public static AutoResetEvent ReceiveTransferResetEvent
		{
			get { return AlnoRexCardReceiveAsync.mReceiveTransferResetEvent; }
		}

		/// <summary>
		/// Init is called before LoadPendingList, and both run at construction, so
		/// HandlePendingCard already sees the pending uploads.
		/// </summary>
		public AlnoRexCardReceiveAsync()
		{
			NordaTor.Data.AlnoRexCardUploadManager.Instance.Init();
			NordaTor.Data.AlnoRexCardUploadManager.Instance.LoadPendingList();
		}

		/// <summary>
		/// For each pending upload, the file is looked up in the deliver folder of the upload's MAC
		/// address. It is skipped if there is no recipient delegate or the file is missing. The try
		/// sits inside the loop, so a failing upload is logged and the rest are still handled.
		/// </summary>
		public void HandlePendingCard()
		{
			foreach (AlnoRexCardUpload upload in AlnoRexCardUploadManager.Instance.PendingList)
			{
				try
				{
					string media = System.IO.Path.Combine(NordaTor.Utilities.DBFolderManager.GetDeliverFolder(upload.MacAddress), upload.FileName);
					if (mCardMediaRecipientDelegate == null || !System.IO.File.Exists(media))
						continue;
					// A stored upload date wins; only when it is null is the photo's EXIF date
					// read.
					string deliveredPath = mCardMediaRecipientDelegate.CardDeliveredMedia(media, upload.SpoolFileName, upload.MacAddress, upload.Flags, upload.DateTime ?? PendingMediaDateTime(media));
					// An empty returned path means the recipient did not deliver the media; the
					// finish call below reports false in that case.
					if (deliveredPath.Length > 0)
					{
						upload.FilePath = deliveredPath;
						// The delivery flags are OR'd in, so flags already set on the upload are
						// kept.
						upload.Flags |= AlnoRexCardReceiver.ALNOREX_UPLOAD_FLAG_DELIVER_DESKTOP | AlnoRexCardReceiver.ALNOREX_UPLOAD_FLAG_DELIVER_ALNOREX_VIEW;
						AlnoRexCardUploadManager.Instance.UpdateWithCardUpload(upload);
					}
					mCardMediaRecipientDelegate.CardFinishedTransfer(upload, deliveredPath.Length > 0);
				}
				catch (Exception e)
				{
					LogHelper.Instance.LogError("HandlePendingCard " + upload.FileName + ": " + e.ToString());
				}
			}
		}

		// The date of an upload is saved only once it is delivered: a pending photo is filed by its EXIF date, as the
		// first try would have done (null, the spool file's date, for anything else).
		private static string PendingMediaDateTime(string media)
		{
			// The EXIF date tag uses colons in its date part; it is parsed exactly and rewritten
			// with hyphens there, leaving the time unchanged. A missing tag, a parse failure or a
			// read error all give null; a read error is also logged as a warning.
			try
			{
				DateTime taken;
				AlnoRexCloud.Utilities.ExifData exif = AlnoRexCloud.Utilities.ExifDataHelper.ReadExifData(media, false);
				if (exif != null && DateTime.TryParseExact(exif.DateTimeTag, "yyyy:MM:dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out taken))
					return taken.ToString("yyyy-MM-dd HH:mm:ss");
			}
			catch (Exception e)
			{
				LogHelper.Instance.LogWarn("No EXIF date in " + media + ": " + e.Message);
			}
			return null;
		}

		public CardMediaRecipientDelegate CardMediaRecipientDelegate
		{
			get
			{
				return this.mCardMediaRecipientDelegate;
			}
			set
			{
				this.mCardMediaRecipientDelegate = value;
			}
		}

		#region Event Handlers

		public event SendOutputEventHandler SendOutputEvent;

		public event System.EventHandler TimeExpireEvent;

		#endregion

		#region Delegates

		public delegate void SendOutputEventHandler(TcpClient tcpclient, string data);

		#endregion

		#region Variables

		object mReceiveLocker = new object();

		string mAppName = string.Empty;
		private MobiCardData mCurrentMobiCardData;

        /// <summary>
        /// The receive thread currently marked UI-active; RegisterThread swaps it.
        /// </summary>
        private AlnoRexCardReceiveThread mCurrentAlnoRexCardReceiveThread;
        /// <summary>
        /// Maps each TcpClient to its receive thread; every access locks on this dictionary itself.
        /// </summary>
        private ListDictionary mReceiveThreadDictionary = new ListDictionary();
		#endregion

		#region Data Handlers & Data Events

		/// <summary>
		/// The thread is looked up under the lock, but its input is processed after the lock is
		/// released. Input for a client with no entry makes the null thread throw; the exception is
		/// caught and logged, and the data is dropped.
		/// </summary>
		public void ReceiveHTTPInput(System.Net.Sockets.TcpClient tcpClient, byte[] receiveData)
		{
			try
			{
				AlnoRexCardReceiveThread receiveThread;
				lock (mReceiveThreadDictionary)
				{
					receiveThread = (AlnoRexCardReceiveThread)mReceiveThreadDictionary[tcpClient];
				}
				receiveThread.ReceiveHTTPInput(receiveData);
			}
			catch (System.Exception e)
			{
				LogHelper.Instance.LogError(e.ToString());
			}
		}

		/// <summary>
		/// The client is removed before logging. Reading RemoteEndPoint can throw once the socket
		/// is gone, so the logging is wrapped.
		/// </summary>
		public void TCPClientError(TcpClient tcpClient, int errorCode)
		{
			RemoveTcpClient(tcpClient);
			try
			{
				if (tcpClient.Client.Connected)
					LogHelper.Instance.LogError("TCPClientError client = " + tcpClient.Client.RemoteEndPoint.ToString());
			}
			catch (Exception e)
			{
				LogHelper.Instance.LogError("TCPClientError error = " + e.ToString());
			}
		}

		/// <summary>
		/// Removing the handler before adding it keeps one subscription per thread. The delegate is
		/// copied at add time, so a later change to CardMediaRecipientDelegate does not reach
		/// threads that already exist.
		/// </summary>
		public void AddTcpClient(System.Net.Sockets.TcpClient client)
		{					
			LogHelper.Instance.LogDebug("AlnoRexCardReceiveAsync AddTcpClient " + client.Client.RemoteEndPoint.ToString());
			AlnoRexCardReceiveThread receiveThread = new AlnoRexCardReceiveThread(client, this);
			receiveThread.CloseEvent -= new EventHandler(thread_CloseEvent);
			receiveThread.CloseEvent += new EventHandler(thread_CloseEvent);
			receiveThread.CardMediaRecipientDelegate = CardMediaRecipientDelegate;
            lock(mReceiveThreadDictionary)
            {
                // ListDictionary.Add throws ArgumentException if this client is already present.
                mReceiveThreadDictionary.Add(client, receiveThread);
                LogHelper.Instance.LogDebug("!!!!!!!!!!!!Add mReceiveThreadDictionary count = " + mReceiveThreadDictionary.Count);
            }
			// An active client cancels the last-photo timer; RemoveTcpClient starts it again once
			// no clients remain.
			AlnoRexCardConnectHelper.Instance.StopLastPhotoInRollTimer();
		}

		void thread_CloseEvent(object sender, EventArgs e)
		{
			try
			{
                lock(mReceiveThreadDictionary)
                {
                    this.mReceiveThreadDictionary.Remove(sender);
                    sender = null;
                }
			}
			catch(Exception ex)
			{
				LogHelper.Instance.LogDebug(ex.ToString());
			}
		}

		/// <summary>
		/// A null client is ignored. A missing entry yields a null thread, so repeated calls only
		/// log. Still, because the count check runs on every call, an empty dictionary restarts the
		/// last-photo timer each time.
		/// </summary>
		public void RemoveTcpClient(TcpClient client)
		{
			try
			{
				if (client != null)
				{
					AlnoRexCardReceiveThread thread = null;
					try
					{
						if (client.Client.Connected)
							LogHelper.Instance.LogDebug("AlnoRexCardReceiveAsync RemoveTcpClient " + client.Client.RemoteEndPoint.ToString());
						
					}
					catch { }

					lock (mReceiveThreadDictionary)
					{
						thread = (AlnoRexCardReceiveThread)mReceiveThreadDictionary[client];
						this.mReceiveThreadDictionary.Remove(client);
						LogHelper.Instance.LogDebug(string.Format("thread = {0}",(thread != null)));
                        LogHelper.Instance.LogDebug("!!!!!!!!!!!!Remove mReceiveThreadDictionary count = " + mReceiveThreadDictionary.Count);

                        // The check runs inside the same lock as the removal, so it sees the count
                        // that this removal left.
                        if (mReceiveThreadDictionary.Count == 0)
                        {					
                            AlnoRexCardConnectHelper.Instance.StartLastPhotoInRollTimer();
                        }
					}
					
					// Close is called after the lock is released, so the dictionary is not held
					// while the thread shuts down.
					if (thread != null)
					{
						thread.Close();
						thread = null;
					}
				}
			}
			catch (Exception e)
			{
				LogHelper.Instance.LogError("TCPClientError error = " + e.ToString());
			}
		}

		/// <summary>
		/// Entries are copied out under the lock and removed afterwards. RemoveTcpClient changes
		/// the dictionary, which would break an enumeration still running over it.
		/// </summary>
		public void DisConnectMobiCard(QuadeDex.Data.IMobiSourceData mobiCardData)
		{
			LogHelper.Instance.LogDebug("Disconnect Mobicard");
            List<DictionaryEntry> threadList = new List<DictionaryEntry>();
			mobiCardData.StartLastphotoDetectTimer();
			lock (this.mReceiveThreadDictionary)
			{
                foreach (DictionaryEntry entry in mReceiveThreadDictionary)
                {
                    threadList.Add(entry);
                }
			}
            foreach(DictionaryEntry entry in threadList)
            {				
                this.RemoveTcpClient((TcpClient)entry.Key);
            }
		}

		/// <summary>
		/// Keeps at most one thread UI-active: the previous one is switched off before the new one
		/// is switched on. This uses its own lock, separate from the dictionary's.
		/// </summary>
		public void RegisterThread(AlnoRexCardReceiveThread thread)
		{
			lock (this.mReceiveLocker)
			{
				if (mCurrentAlnoRexCardReceiveThread != null)
					mCurrentAlnoRexCardReceiveThread.UIActivate = false;
				mCurrentAlnoRexCardReceiveThread = thread;
				mCurrentAlnoRexCardReceiveThread.UIActivate = true;
			}
		}

		public string AppName
		{
			get { return mAppName; }
			set { this.mAppName = value; }
		}

		public QuadeDex.Data.MobiCardData CurrentMobiCardData
		{
			get
			{
				return mCurrentMobiCardData;
			}
			set
			{
				mCurrentMobiCardData = value;
			}
		}

		/// <summary>
		/// The response is passed to SendOutputEvent subscribers; with none subscribed it is only
		/// logged.
		/// </summary>
		public void PostOutPut(TcpClient tcpClient, string response)
		{
			LogHelper.Instance.LogDebug("Postout tcpclient = " + tcpClient.Client.RemoteEndPoint.ToString());
			LogHelper.Instance.LogDebug("Postout response = " + response);
			if (this.SendOutputEvent != null)
				SendOutputEvent(tcpClient, response);
		}

		/// <summary>
		/// Transfer tags keyed by file signature; every access locks on this dictionary.
		/// </summary>
		Dictionary<string, AlnoRexCardTransferTag> mAlnoRexCardTransferTags = new Dictionary<string, AlnoRexCardTransferTag>();
		/// <summary>
		/// Any tag with the same signature is removed first, so a resent tag replaces the old one
		/// instead of making Add throw. The nested lock in RemoveAlnoRexCardTransferTag is
		/// re-entered on the same thread.
		/// </summary>
		public void AddAlnoRexCardTransferTag(AlnoRexCardTransferTag tag)
		{
			lock (this.mAlnoRexCardTransferTags)
			{
				try
				{
					this.RemoveAlnoRexCardTransferTag(tag.Filesignature);
					this.mAlnoRexCardTransferTags.Add(tag.Filesignature, tag);
					LogHelper.Instance.LogDebug("AddAlnoRexCardTransferTag " + tag.ToString());
				}
				catch(Exception e)
				{
					LogHelper.Instance.LogError(e.ToString());
				}
			}
		}

		/// <summary>
		/// Removing a signature that is not present does nothing and logs as usual.
		/// </summary>
		public void RemoveAlnoRexCardTransferTag(string filesignature)
		{
			lock (this.mAlnoRexCardTransferTags)
			{
				try
				{
					this.mAlnoRexCardTransferTags.Remove(filesignature);
					LogHelper.Instance.LogDebug("RemoveAlnoRexCardTransferTag " + filesignature);
				}
				catch (Exception e)
				{
					LogHelper.Instance.LogError(e.ToString());
				}
			}
		}

		/// <summary>
		/// A missing or null signature throws inside the try; the exception is logged, and null is
		/// returned.
		/// </summary>
		public AlnoRexCardTransferTag GetAlnoRexCardTransferTag(string filesignature)
		{
			AlnoRexCardTransferTag tag = null;
			lock (this.mAlnoRexCardTransferTags)
			{
				try
				{
					tag = this.mAlnoRexCardTransferTags[filesignature];
					LogHelper.Instance.LogDebug("GetAlnoRexCardTransferTag " + tag.ToString());
				}
				catch (Exception e)
				{
					LogHelper.Instance.LogError(e.ToString());
				}
			}
			return tag;
		}

		#endregion
	}

	/// <summary>
	/// Per-file transfer state. String fields start empty and numbers start at zero, but InFileName
	/// and MACAddress start null.
	/// </summary>
	public class AlnoRexCardTransferTag
	{
		private string mOutSNonce = string.Empty;
		private string mUploadKey = string.Empty;
		private string mFilesignature = string.Empty;
		private string mSpoolFileName = string.Empty;
		private long mSpoolFileOffset = 0;
		private long mFileSize = 0;
		private int mInFlags = 0;

		public string InFileName { get; set; }
		public string MACAddress { get; set; }

		public string OutSNonce
		{
			get { return mOutSNonce; }
			set { mOutSNonce = value; }
		}
		public string UploadKey
		{
			get { return mUploadKey; }
			set { mUploadKey = value; }
		}
		public string Filesignature
		{
			get { return mFilesignature; }
			set { mFilesignature = value; }
		}

		public string SpoolFileName
		{
			get { return mSpoolFileName; }
			set { mSpoolFileName = value; }
		}

		public long FileSize
		{
			get { return mFileSize; }
			set { mFileSize = value; }
		}

		public long SpoolFileOffset
		{
			get { return mSpoolFileOffset; }
			set { mSpoolFileOffset = value; }
		}

		public int InFlags
		{
			get { return mInFlags; }
			set { mInFlags = value; }
		}

		/// <summary>
		/// The upload key is written as "***" when set, and as empty when unset, so log lines never
		/// contain its value.
		/// </summary>
		public string ToString()
		{
			string maskedUploadKey = string.IsNullOrEmpty(UploadKey) ? string.Empty : "***";
			return string.Format("OutSNonce = {0}, UploadKey = {1}, Filesignature={2}, FileSize={3}, SpoolFileName={4}, SpoolFileOffset={5}",OutSNonce,maskedUploadKey,Filesignature, FileSize, SpoolFileName, SpoolFileOffset); 
		}
	}
}
