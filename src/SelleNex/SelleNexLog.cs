/*
 * Appends a line holding the call's local time, to seven fractional-second digits, and the message
 * to a text file in the Pictures library, creating the file when absent. Any exception is shown in
 * a message box instead of being thrown; async void also means callers cannot await completion.
 */
using System;

using Windows.Storage;
using System.IO;

namespace SelleNex
{
    class SelleNexLog
    {
        public async void saveLogMsg(String msg)
        {

            // The time is read before any await, so the stamp records when the call was made
            // rather than when the write finished.
            DateTime now = DateTime.Now;

            try
            {
                StorageFile file = await KnownFolders.PicturesLibrary.CreateFileAsync("SelleNexLog.txt", CreationCollisionOption.OpenIfExists);

                using (Stream stream = await file.OpenStreamForWriteAsync())
                using (StreamWriter writer = new StreamWriter(stream))
                {
                    // The write stream starts at position 0, so this seek makes each line append
                    // instead of overwriting earlier entries.
                    stream.Seek(0, SeekOrigin.End);
                    // HH is a 24-hour clock, so morning and evening times stay apart.
                    String data = String.Format("[ {0:yyyy-MM-dd HH:mm:ss.fffffff} ]   {1}", now, msg);
                    await writer.WriteLineAsync(data);
                    writer.Close();
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
            }
        }
    }
}
