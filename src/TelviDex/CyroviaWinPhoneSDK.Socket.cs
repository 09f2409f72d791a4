/*
 * Manages the printer's TCP StreamSocket and reads its replies. Connect parses the host name,
 * replaces any socket already held, connects, wraps the output stream in a DataWriter and marks
 * the printer online; Disconnect clears the side socket references, closes the printer through
 * ClosePrinter and marks it offline. WriteReadPrinter and the four private readers each read from
 * the shared _Socket's input stream with a fresh DataReader set to partial reads, then detach it
 * so the socket stays open for the next read. Connect must succeed first: the readers dereference
 * _Socket, and WriteReadPrinter does nothing unless _PrinterStatus is online. Read errors whose
 * socket status is Unknown are rethrown; others are shown in a message box and the reader reports
 * the count it had reached, normally 0.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Text;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Networking;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;
using System.Threading.Tasks;


namespace TelviDex
{
    public partial class CyroviaWinPhoneSDK
    {        
        /// <summary>
        /// Returns CYROVIA_NO_ADDRESS for a null address, CYROVIA_FAIL for an address HostName
        /// rejects or a failed connect, and CYROVIA_SUCCESS once connected.
        /// </summary>
        public async Task<int> Connect(string inputAddr, int port)
        {
            string saveLogMsg;


            // Logged before the null check; string.Format writes a null argument as an empty
            // value.
            saveLogMsg = string.Format("inputAddr = {0}, port = {1}", inputAddr, port);
            SelleNex.saveLogMsg(saveLogMsg);
            // Verify that the user has provided a host name
            if (inputAddr == null)
            {
                return CyroviaConstants.CYROVIA_NO_ADDRESS;
            }

            HostName hostName;
            try
            {
                // HostName throws ArgumentException for a string it cannot parse, and that returns
                // CYROVIA_FAIL before the current socket is touched or replaced.
                hostName = new HostName(inputAddr);
            }
            catch (ArgumentException)
            {
                saveLogMsg = "Bad address";
                SelleNex.saveLogMsg(saveLogMsg);
                return CyroviaConstants.CYROVIA_FAIL;
            }

            // A new socket is created on every call; a socket already held in _Socket is closed.
            if (_Socket != null)
                _Socket.Dispose();
            _Socket = new StreamSocket();

            saveLogMsg = string.Format("Attempting to connect to {0}:{1}...", inputAddr, port);
            SelleNex.saveLogMsg(saveLogMsg);
            try
            {
                // Try to connect to the target
                await _Socket.ConnectAsync(hostName, port.ToString());
                _Output = new DataWriter(_Socket.OutputStream);
                // Status turns online only here, after ConnectAsync has completed, and
                // WriteReadPrinter checks this value before using the socket.
                _PrinterStatus = CyroviaConstants.CyroviaStatus.CYROVIA_ST_ONLINE;
            }
            catch (Exception exception)
            {
                // HResult is cast to uint so it can match the hex case label; that one code is
                // logged with fixed text, and any other code is logged with the exception message.
                switch ((uint)exception.HResult)
                {
                    case 0x80072740: 
                        saveLogMsg = "Over connection trial";
                        SelleNex.saveLogMsg(saveLogMsg);
                        break;
                    default:                        
                        saveLogMsg = exception.Message;
                        SelleNex.saveLogMsg(saveLogMsg);
                        break;
                }
                // Runs on every connect failure: _Socket is non-null at this point, so
                // ClosePrinter is called and status ends offline, and a failed Connect never
                // leaves the printer marked online.
                Disconnect();
                return CyroviaConstants.CYROVIA_FAIL;
            }
            
            return CyroviaConstants.CYROVIA_SUCCESS;
        }

        /// <summary>
        /// Drops the references and sets the status offline; the printer socket and its writer are
        /// closed through ClosePrinter.
        /// </summary>
        public void Disconnect()
        {
            // Only the references are cleared; these three sockets are not disposed here.
            if(PingSocket != null)
                PingSocket = null;
            if (MSRSocket != null)
                MSRSocket = null;
            if (ErrorSocket != null)
                ErrorSocket = null;
            if (_Socket != null)
                ClosePrinter();  

            // Set offline even when no socket was held, so the status is the same after any call.
            _PrinterStatus = CyroviaConstants.CyroviaStatus.CYROVIA_ST_OFFLINE;
        }
        

        /// <summary>
        /// Returns null when the printer is not online or when readLen is 0; otherwise it returns the
        /// bytes that arrived, at most readLen.
        /// </summary>
        public async Task<byte[]> WriteReadPrinter(byte[] writeData, uint readLen)
        {
            if (_PrinterStatus != CyroviaConstants.CyroviaStatus.CYROVIA_ST_ONLINE)
                return null;
            // The write comes before the readLen check, so a call with readLen 0 still sends
            // writeData and then returns null.
            WriteToPrinter(writeData);

            byte[] tmpData;
            // Sized to the most that can be returned, then shrunk by Array.Resize to the count
            // actually read.
            tmpData = new byte[readLen];
            string readError = null;
            if (0 < readLen)
            {
                // StartNew with an async lambda yields a Task<Task<int>>; this await unwraps it to
                // the inner task, which is awaited again at Array.Resize to get the byte count.
                Task<int> readDataLoadTask = await Task.Factory.StartNew(async () => {
                    
                    DataReader dataReader = null;
                    uint bufferLen = 0; 
                    byte[] sockReadData;
                    int readBufferLen = 0;                    

                    try {                        

                        dataReader = new DataReader(_Socket.InputStream);
                        
                    	// Set the DataReader to only wait for available data
                    	dataReader.InputStreamOptions = InputStreamOptions.Partial;
                        
                        // With Partial, LoadAsync completes once some data is available, up to
                        // readLen bytes, instead of waiting for all of them. Example: readLen 10
                        // and 4 bytes arrive gives bufferLen 4, four bytes are copied, and tmpData
                        // is later resized to 4.
                        bufferLen = await dataReader.LoadAsync(readLen);

                        if (bufferLen > 0)
                        {
                            sockReadData = new byte[bufferLen];
                            dataReader.ReadBytes(sockReadData);
                            readBufferLen = sockReadData.Length;
                            
                            string saveLogMsg;
			                saveLogMsg = string.Format("readLen = {0}, readBufferLen = {1}", readLen, readBufferLen);
			                SelleNex.saveLogMsg(saveLogMsg);                            

                            // Copies no more than tmpData holds; tmpData is cut to the count read
                            // once the read is over.
                            Array.Copy(sockReadData, tmpData, Math.Min(sockReadData.Length, tmpData.Length));                            
			                saveLogMsg = string.Format("tmpData.Length = {0}", tmpData.Length);
			                SelleNex.saveLogMsg(saveLogMsg);
                            
                        }
                        
			            // Detaching before Dispose keeps the socket's input stream open for later
			            // reads; setting the reader to null stops the finally block from detaching
			            // and disposing it a second time.
			            if(dataReader != null) {
			                dataReader.DetachStream();
			                dataReader.Dispose();
			                dataReader = null;
			            }
                        
                    }
                    catch (Exception exception)
                    {
                        // If this is an unknown status it means that the error is fatal and retry will likely fail.
                        if (SocketError.GetStatus(exception.HResult) == SocketErrorStatus.Unknown)
                        {
                            // A rethrown exception faults the inner task, so it surfaces from the
                            // await at Array.Resize and reaches the caller of WriteReadPrinter.
                            throw;
                        }
                        // The exception is displayed below, back on the caller's thread.
                        readError = exception.Message;
                    }
                    finally {
                        if(dataReader != null) {
                            dataReader.DetachStream();
                            dataReader.Dispose();
                        }
                    }

                    // Stays 0 when nothing was loaded or the read failed before it was set.
                    return readBufferLen;
                });
                
                // Zero bytes read yields an empty array, not null; null is returned only for
                // readLen 0 or a printer that is not online.
                Array.Resize(ref tmpData, await readDataLoadTask);
                if (null != readError)
                {
                    // After a non-fatal read error the trimmed array is still returned once the
                    // message has been shown.
                    MessageBox.Show("Error: " + readError);
                }
            }
            else
            {
                return null;
            }
            return tmpData;
        }

        /// <summary>
        /// Reads at most one byte from the printer socket and hands it to SaveReadData; returns 1
        /// when a byte arrived, and 0 when the load returned nothing or a non-fatal error was
        /// shown.
        /// </summary>
        private async Task<int> SaveMSRReadData1(Action<byte> SaveReadData)
        {            
			uint bufferLen = 0;
            byte mSRReadData = 0;                
            int MSRReadLen = 0;        
			
            DataReader dataReader = null;
            try {
            		
                dataReader = new DataReader(_Socket.InputStream);
                
            	// Set the DataReader to only wait for available data
            	dataReader.InputStreamOptions = InputStreamOptions.Partial;	                        	
                	                   
                bufferLen = await dataReader.LoadAsync(1);                    
                
                    
                if (bufferLen > 0)
                {                        
                    mSRReadData = dataReader.ReadByte();                        
                    
                    // The callback runs inside the try, so an exception it throws goes through the
                    // same catch as socket errors.
                    SaveReadData(mSRReadData);                        
                    
                    MSRReadLen = 1;
                }
            }
            catch (Exception exception)
            {
            	// Unknown status is treated as fatal and rethrown to the caller; any other error
            	// is shown and the method returns the count reached, here 0.
            	if (SocketError.GetStatus(exception.HResult) == SocketErrorStatus.Unknown) 
            	{
            		throw;
            	}		
                MessageBox.Show("Error: " + exception.Message);
            }
            finally {
                if(dataReader != null) {
                    // Detaching keeps the socket's input stream open after the reader is disposed.
                    dataReader.DetachStream();
                    dataReader.Dispose();
                }
            }
            
            return MSRReadLen;
            
        }

        /// <summary>
        /// Same pattern as SaveMSRReadData1, but it loads up to 4 bytes and passes them as one
        /// array; the returned count is that array's length, 0 to 4.
        /// </summary>
        private async Task<int> SaveMSRReadData(Action<byte[]> SaveReadData)
        {            
			uint bufferLen = 0;
            byte[] mSRReadData;
            int MSRReadLen = 0;        
			
            DataReader dataReader = null;
            try {
            		
                dataReader = new DataReader(_Socket.InputStream);
                
            	// Set the DataReader to only wait for available data
            	dataReader.InputStreamOptions = InputStreamOptions.Partial;	                        	
                	                   
                // Partial lets a short chunk through: if only 2 bytes are waiting, the callback
                // gets a 2-byte array and 2 is returned.
                bufferLen = await dataReader.LoadAsync(4);                    
                
                    
                if (bufferLen > 0)
                {                        
                    mSRReadData = new byte[bufferLen];
                    if(bufferLen > 0) {
                      dataReader.ReadBytes(mSRReadData);
                    }                        
                    
                    MSRReadLen = mSRReadData.Length;
                    SaveReadData(mSRReadData);                        
                }
            }
            catch (Exception exception)
            {
            	if (SocketError.GetStatus(exception.HResult) == SocketErrorStatus.Unknown) 
            	{
            		throw;
            	}		
                MessageBox.Show("Error: " + exception.Message);
            }
            finally {
                if(dataReader != null) {
                    dataReader.DetachStream();
                    dataReader.Dispose();
                }
            }
            
            return MSRReadLen;
            
        }

        /// <summary>
        /// Reads up to readLen bytes into an array sized to what arrived, passes it to SaveReadData
        /// and returns its length; 0 means nothing was loaded or a non-fatal error was shown.
        /// </summary>
        private async Task<int> CheckPrinterResponse(Action<byte[]> SaveReadData, uint readLen)
        {            
			uint bufferLen = 0;
			
            byte[] readData;
            int readLenCheck = 0;        
			
            DataReader dataReader = null;
            try {
            		
                dataReader = new DataReader(_Socket.InputStream);
                
            	// Set the DataReader to only wait for available data
            	dataReader.InputStreamOptions = InputStreamOptions.Partial;	                        	
                	                   
                bufferLen = await dataReader.LoadAsync(readLen);                    
                
                    
                if (bufferLen > 0)
                {                        
                    readData = new byte[bufferLen];
                    if(bufferLen > 0) {
                      dataReader.ReadBytes(readData);
                    }                        
                    
                    readLenCheck = readData.Length;
                    SaveReadData(readData);                        
                    
                }
            }
            catch (Exception exception)
            {
            	if (SocketError.GetStatus(exception.HResult) == SocketErrorStatus.Unknown) 
            	{
            		throw;
            	}		
                MessageBox.Show("Error: " + exception.Message);
            }
            finally {
                if(dataReader != null) {
                    dataReader.DetachStream();
                    dataReader.Dispose();
                }
            }
            
            return readLenCheck;
            
        }

        /// <summary>
        /// Same read as CheckPrinterResponse, but it also logs the loaded length and a dump of at
        /// most the first 116 bytes before passing the data on.
        /// </summary>
        private async Task<int> CheckPrinterResponseWithLog(Action<byte[]> SaveReadData, uint readLen)
        {            
            string saveLogMsg;

			uint bufferLen = 0;
			
            byte[] readData;
            int readLenCheck = 0;        
			
            DataReader dataReader = null;
            try {
            		
                dataReader = new DataReader(_Socket.InputStream);
                
            	// Set the DataReader to only wait for available data
            	dataReader.InputStreamOptions = InputStreamOptions.Partial;	                        	
                	                   
                bufferLen = await dataReader.LoadAsync(readLen);                    

                // Logged before the zero check, so an empty load still leaves a length entry of 0
                // in the log.
                saveLogMsg = string.Format("data read len = {0}", bufferLen);
                SelleNex.saveLogMsg(saveLogMsg);
                    
                if (bufferLen > 0)
                {                        
                    readData = new byte[bufferLen];
                    dataReader.ReadBytes(readData);
                    
                    readLenCheck = readData.Length;
                    saveLogMsg = string.Format("data readed len = {0}", readLenCheck);
                    SelleNex.saveLogMsg(saveLogMsg);

                    // Dump up to the first 116 bytes read, five values per group and six in the last one
                    StringBuilder dataDump = new StringBuilder();
                    // Example: with 120 bytes, indices 0 to 109 form 22 groups of five, each
                    // ending in a space, then 110 to 115 form one group of six, and bytes from 116
                    // on are not dumped. With fewer bytes the last entry can end in a comma.
                    for (int i = 0; i < 116 && i < readLenCheck; i++)
                    {
                        // Byte values are written in decimal by the default format.
                        dataDump.AppendFormat("data[{0}] = {1}", i, readData[i]);
                        bool groupEnd = (i < 110) ? (i % 5 == 4) : (i == 115);
                        dataDump.Append(groupEnd ? " " : ", ");
                    }
                    saveLogMsg = dataDump.ToString();
                    SelleNex.saveLogMsg(saveLogMsg);

                    // The callback receives every byte read, not only the dumped part.
                    SaveReadData(readData);                        
                    
                }
            }
            catch (Exception exception)
            {
            	if (SocketError.GetStatus(exception.HResult) == SocketErrorStatus.Unknown) 
            	{
            		throw;
            	}		
                MessageBox.Show("Error: " + exception.Message);
            }
            finally {
                if(dataReader != null) {
                    dataReader.DetachStream();
                    dataReader.Dispose();
                }
            }
            
            return readLenCheck;
            
        }

#region private variables
        /// <summary>
        /// Disconnect sets these three to null without disposing them.
        /// </summary>
        StreamSocket PingSocket;
        StreamSocket MSRSocket;
        StreamSocket ErrorSocket;
#endregion      
        
    }
}
