using System;
using System.IO;
using System.Text.RegularExpressions;
using Swaf.Logging;

namespace Swaf.Net
{
    /// <summary>
    /// Static helpers for moving a whole file over HTTP in ranges of at most chunkSize bytes, one
    /// request per range, logging progress at 10, 25, 50 and 75 percent for files over 10,000,000
    /// bytes.
    /// </summary>
    public class WebClient
    {
        /// <summary>
        /// This is being assigned the regular expression for parsing the "Content-Range" HTTP headers.
        /// </summary>
        public static Regex ContentRangeRegex = new Regex(@"(\d+)-(\d+)/(\d+)?", RegexOptions.None);


        /// <summary>
        /// calls uploadFile without using a a userId and password
        /// </summary>
        /// <param name="url"></param>
        /// <param name="fileName"></param>
        public static void uploadFile(string url, string fileName)
        {
           uploadFile(url,fileName,null,null);
        }


        /// <summary>
        /// Transfers a file from the local file system to another place.  The file name on the destination will
        /// be a concatenation of the base url and the fileName. 
        /// </summary>
        /// <param name="url"></param>
        /// <param name="fileName"></param>
        /// <param name="userId"></param>
        /// <param name="password"></param>
        public static void uploadFile(string url, string fileName, string userId, string password)
        {
            DateTime startTime = DateTime.UtcNow;

            long totalSize = 0;
            long bytesWritten = 0;
            // Each POST carries at most this many bytes; the file is read into the request in
            // 1024-byte pieces until the range is filled.
            int chunkSize = 1024 * 1024;
            int numStatusLogs =0;

            try
            {

                FileInfo f = new FileInfo(fileName);
                using (System.IO.Stream fileStream = f.OpenRead())
                {

                    totalSize = f.Length;

                    Application.globalApp.Log.println(LoggingLevels.Low, "Will upload {0} byte file {1} to {2}", totalSize, f.FullName, url);

                    int numBytesRead;
                    byte[] buffer = new byte[1024];
                    bool done = false;

                    while (!done)
                    {
                        /// Fresh web request for every chunk
                        System.Net.HttpWebRequest hwr = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                        hwr.Timeout = -1; // Never timeout
                        hwr.Method = "POST";
                        hwr.Headers["userId"] = userId;
                        hwr.Headers["pwd"] = password;

                        // Because totalSize is known here, the end is the smaller of bytesWritten
                        // + chunkSize and totalSize. For a 2,500,000 byte file the ranges are
                        // 0-1048576, 1048576-2097152 and 2097152-2500000.
                        long nextEndPos = totalSize == 0 ? 0 : calcNextEndPosition(totalSize, bytesWritten, chunkSize);
                        hwr.Headers["Content-Range"] = string.Format("{0}-{1}/{2}", bytesWritten, nextEndPos, totalSize);
                        // ContentLength must equal this count exactly because write buffering is
                        // off; writing a different number of bytes makes the request fail.
                        long byteCountThisPass = nextEndPos - (long)bytesWritten;

                        hwr.ContentLength = byteCountThisPass;
                        hwr.AllowWriteStreamBuffering = false;

                        long totalBytesWrittenThisPass = 0;

                        using (System.IO.Stream hwrStream = hwr.GetRequestStream())
                        {

                            // The inner break stops at the range end, so the shared fileStream
                            // position carries over to the next request's range.
                            while ((numBytesRead = fileStream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                hwrStream.Write(buffer, 0, numBytesRead);
                                bytesWritten += numBytesRead;
                                totalBytesWrittenThisPass += numBytesRead;
                                if (totalSize > 10000000)
                                {
                                    // The arithmetic is integer arithmetic before conversion to
                                    // double, so percentDone is a whole number. For example, 100 *
                                    // 5,200,000 / 20,000,000 gives 26.
                                    double percentDone = (100*bytesWritten)/totalSize;
                                    // log whether the upload was > 10%, 25%, 50% or 75% done
                                    switch (numStatusLogs)
                                    {
                                        case 0:
                                            if (percentDone >= 10)
                                                logUpDownStatus(true, percentDone, startTime, ref numStatusLogs);
                                            break;
                                        case 1:
                                            if (percentDone >= 25)
                                                logUpDownStatus(true, percentDone, startTime, ref numStatusLogs);
                                            break;
                                        case 2:
                                            if (percentDone >= 50)
                                                logUpDownStatus(true, percentDone, startTime, ref numStatusLogs);
                                            break;
                                        case 3:
                                            if (percentDone >= 75)
                                                logUpDownStatus(true, percentDone, startTime, ref numStatusLogs);
                                            break;
                                    }

                                }
                                if (totalBytesWrittenThisPass >= byteCountThisPass)
                                    break;
                            }

                            hwrStream.Close();
                            // The response is read so the server acknowledges each chunk before
                            // the next range is sent; a server error surfaces here as an
                            // exception.
                            using (System.Net.WebResponse response = hwr.GetResponse())
                            {
                                response.Close();
                            }
                        }

                        // If the file is empty, the first pass sends a zero-length body and this
                        // ends the loop.
                        if (bytesWritten >= totalSize)
                            done = true;

                    }
                }
            }
            catch (Exception ex)
            {
                Application.globalApp.Log.println(LoggingLevels.High, "Exception while uploading a file: {0}", ex.Message);
                throw;
            }
            finally
            {
                DateTime endTime = DateTime.UtcNow;
                TimeSpan duration = endTime - startTime;
                double numSeconds = duration.TotalSeconds;

                // This also runs after a failure, reporting the bytes sent so far. If numSeconds
                // is zero the rate is infinity or NaN rather than an exception.
                Application.globalApp.Log.println(LoggingLevels.Low, "Upload File {0} bytes written in {1} seconds = {2}KB per second", bytesWritten, numSeconds, bytesWritten / 1024 / numSeconds);
            }

        }

        /// <summary>
        /// Increments the caller's counter so its switch moves to the next threshold.
        /// </summary>
        protected static void logUpDownStatus(bool isUpload, double percentDone, DateTime startTime, ref int numStatusLogs)
        {
            string typeString = isUpload ? "Upload" : "Download";
            TimeSpan timeSpan = DateTime.UtcNow - startTime;
            Application.globalApp.Log.println(LoggingLevels.Medium, "{2} File {0}% complete so far in {1} seconds", percentDone, timeSpan.TotalSeconds, typeString);
            numStatusLogs++;
        }

        /// <summary>
        /// Transfers a file from another place to the local file system.  The full URL can have a path on it that
        /// has a directory or two off the base following it.  The architecture on the other end must be able to
        /// decipher where the file is supposed to go.  E.G. a path of <code>/upload/f53c67423.pdf</code> will put
        /// the file in a directory named upload that is off the root of the remote endpoint.
        /// </summary>
        /// <param name="url"></param>
        /// <param name="fileName"></param>
        public static void downloadFile(string url, string fileName)
        {
            DateTime startTime = DateTime.UtcNow;

            long totalBytes = 0;
            long bytesReceived = 0;
            int numStatusLogs = 0;

            int chunkSize = 1024 * 1024;
            FileInfo f = new FileInfo(fileName);
            // FileMode.Create empties an existing file first, so none of its old bytes remain.
            using (System.IO.Stream fileStream = f.Open(FileMode.Create, FileAccess.Write))
            {

                long bytesAtLastFailure = -1;
                bool keepGoing = false;
                // Despite its name, keepGoing becomes true only when the download is complete.
                while (!keepGoing)
                {
                    try
                    {
                        System.Net.HttpWebRequest hwr = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                        hwr.Method = "GET";

                        // On the first pass totalBytes is 0, so the range asked for is 0 to
                        // chunkSize. Later ranges are clipped to the known total.
                        hwr.AddRange(bytesReceived, calcNextEndPosition(totalBytes, bytesReceived, chunkSize));

                        int numBytesRecvdBuffer;
                        byte[] buffer = new byte[1024];

                        System.Net.WebResponse response = hwr.GetResponse();
                        // ContentLength is only this chunk's length; the Content-Range total below
                        // replaces it when the server sends one.
                        totalBytes = response.ContentLength;

                        /// the response makes it into a more standard format than the HttpHeaders
                        /// Content-Length will be chunk size but Content-Range will be filesize
                        string contentRange = response.Headers["Content-Range"];
                        if (!Cmn.IsEmpty(contentRange))
                        {
                            Match m = ContentRangeRegex.Match(contentRange);
                            if (m.Success && !Cmn.IsEmpty(m.Groups[3].Value))
                                totalBytes = Int64.Parse(m.Groups[3].Value);
                        }

                        if (bytesReceived == 0)
                        {
                            Application.globalApp.Log.println(LoggingLevels.Low, "Will download {0} byte file {1} from {2}", totalBytes, f.FullName, url);
                        }

                        using (System.IO.Stream hwrStream = response.GetResponseStream())
                        {

                            while ((numBytesRecvdBuffer = hwrStream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                fileStream.Write(buffer, 0, numBytesRecvdBuffer);
                                unchecked
                                {
                                    bytesReceived += numBytesRecvdBuffer;
                                }
                                if (totalBytes > 10000000)
                                {
                                    double percentDone = (100 * bytesReceived) / totalBytes;
                                    // log whether the download was > 10%, 25%, 50% or 75% done
                                    switch (numStatusLogs)
                                    {
                                        case 0:
                                            if (percentDone >= 10)
                                                logUpDownStatus(false,percentDone,startTime,ref numStatusLogs);
                                            break;
                                        case 1:
                                            if( percentDone >= 25)
                                                logUpDownStatus(false, percentDone, startTime, ref numStatusLogs);
                                            break;
                                        case 2:
                                            if (percentDone >= 50)
                                                logUpDownStatus(false, percentDone, startTime, ref numStatusLogs);
                                            break;
                                        case 3:
                                            if (percentDone >= 75)
                                                logUpDownStatus(false, percentDone, startTime, ref numStatusLogs);
                                            break;

                                    }
                                }
                            }
                        }


                        // If no Content-Range total arrives, totalBytes is the chunk length, so
                        // one full chunk already satisfies this.
                        if (bytesReceived >= totalBytes)
                            keepGoing = true;
                    }
                    catch (Exception ex)
                    {
                        // don't let a single exception stop this thread from working, but log it
                        Application.currentApp.Log.println(LoggingLevels.High, "Failure while downloading file: {0}", ex.Message);
                        // A failed request is retried from bytesReceived; a second failure with no
                        // bytes received since the previous one is rethrown.
                        if (bytesReceived == bytesAtLastFailure)
                            throw;
                        bytesAtLastFailure = bytesReceived;
                        continue;

                    }

                }

            }

            DateTime endTime = DateTime.UtcNow;
            TimeSpan duration = endTime - startTime;
            double numSeconds = duration.TotalSeconds;
            Application.globalApp.Log.println(LoggingLevels.Low, "Downloaded File {0} bytes written in {1} seconds = {2}KB per second", bytesReceived, numSeconds, bytesReceived / 1024 / numSeconds);

        }

        /// <summary>
        /// This method is considerably tricky as it has to deal with the fact that the totalBytes
        /// is zero if no previous connection has been established.  So in that case the chunkSize
        /// is all that is needed to be returned.  For further chunks however, we must adjust for
        /// whether or not a full chunk is left to download.
        /// </summary>
        /// <param name="totalBytes"></param>
        /// <param name="currentPosition"></param>
        /// <param name="chunkSize"></param>
        /// <returns></returns>
        protected static long calcNextEndPosition(long totalBytes, long currentPosition, int chunkSize)
        {
            // Zero means the total is not yet known, so the end is just chunkSize from the start,
            // not from currentPosition.
            if (totalBytes == 0)
                return chunkSize;

            // Bytes remaining. If fewer than a chunk remain, the end becomes totalBytes.
            long endPosition = totalBytes - currentPosition;
            if (endPosition > chunkSize)
                endPosition = currentPosition + chunkSize;
            else
                endPosition = currentPosition + endPosition;
            return endPosition;

        }
    }
}
