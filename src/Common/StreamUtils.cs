/*
 * Moves files and values over a stream using a small length-prefixed format: each int or long goes
 * out as one size byte followed by its BitConverter bytes, and strings and byte arrays are
 * preceded by their length. GetFile reads a file name and answers with the file's length and then
 * its content. PutFile takes the reverse path, reading a long length and a name and then that many
 * bytes into a local file. Both sides must call the Put and Get methods in the same order, because
 * nothing in the stream marks which value comes next.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace Common
{
    public class StreamUtils
    {
        /// <summary>
        /// Sends a length of 0 when the file is missing or empty, so the peer's reader sees an
        /// empty file and gets no content bytes after it.
        /// </summary>
        public static void GetFile(NetworkStream stream)
        {
            byte[] buff = new byte[4096];
            Console.Write("GET ");
            string val = GetString(stream);
            Console.WriteLine(val);
            // Only a file of the current folder is sent, whatever folders the name holds.
            val = Path.GetFileName(val);
            long fileLength = 0;
            if (File.Exists(val))
            {
                Console.WriteLine("exists");
                fileLength = new FileInfo(val).Length;
            }
            else
            {
                Console.WriteLine("not exists");
            }
            PutLong(fileLength, stream);
            if (fileLength > 0)
            {
                FileStream f = File.OpenRead(val);
                int len = f.Read(buff, 0, buff.Length);
                Console.Write("Sent: ");
                string progressS = "";
                int sentLen = 0;
                while (len != 0)
                {
                   
                    stream.Write(buff, 0, len);
                    sentLen += len;
                    // The backspaces erase the previous count, so the byte total updates in place
                    // on one console line.
                    if (progressS.Length > 0)
                    {
                        Console.Write(new string('\b', progressS.Length));
                    }
                    progressS = sentLen.ToString();
                    Console.Write(progressS);
                    // A read shorter than the buffer is taken as the end of the file, so no
                    // further read is attempted.
                    if (len < buff.Length) break;
                    len = f.Read(buff, 0, buff.Length);
                }
                f.Close();
                Console.WriteLine("");
           }
        }

        public static bool PutFile(NetworkStream stream)
        {
            bool res = false;
            
            Console.Write("PUT ");
            // The long length must come before the name, matching the order in which the sender
            // writes them.
            long length = GetLong(stream);
            string fileName = GetString(stream);
            if (length <= 0)
            {
                Console.WriteLine("File on the client is empty");
                return false;
            }
            Console.Write(length.ToString());
            Console.WriteLine(" of "+ fileName);
            
            // The file is written to the current folder, whatever folders the name holds.
            FileStream fs = new FileStream(Path.GetFileName(fileName), FileMode.Create);
            var buff = new byte[4096];
            int len = stream.Read(buff, 0, buff.Length);
            Console.Write("Received: ");
            string progressS = "";
            long totalBytesCnt = 0;
            DateTime last=DateTime.Now;
            // Loops until the declared length is stored, or until 10 seconds pass without data.
            while (true)
            {
                if (len != 0)
                {
                    last = DateTime.Now;
                    // Cuts the last write so that bytes beyond the declared length are dropped.
                    // For example, with a length of 5000, the first 4096 bytes are written whole,
                    // and a second read of 4096 writes only min(4096, 904) = 904.
                    int sz = (int)Math.Min(len, length - totalBytesCnt);
                    fs.Write(buff, 0, sz);
                    if (progressS.Length > 0)
                    {
                        Console.Write(new string('\b', progressS.Length));
                    }
                    totalBytesCnt += sz;
                    progressS = totalBytesCnt.ToString();
                    Console.Write(progressS);
                    if (totalBytesCnt >= length)
                    {
                        res = true;
                        break;
                    }
                    len = stream.Read(buff, 0, buff.Length);
                }
                else
                {
                    // Reached after a read returns 0. The method sleeps 200 ms per pass and
                    // returns false once more than 10 seconds have passed since the last data
                    // arrived.
                    if ((DateTime.Now-last).TotalSeconds>10)
                    {
                        Console.WriteLine("Error: timeout. Client doesn't answer");
                        res = false;
                        break; 
                    }
                    Thread.Sleep(200);
                }
            }
            fs.Close();
            Console.WriteLine("");
            return res;
        }


        public static void PutString(string val, Stream stream)
        {
            
            // The prefix counts UTF-8 bytes, not characters, so "é" is sent as length 2.
            var bytes = Encoding.UTF8.GetBytes(val);
            PutInt(bytes.Length, stream);
            stream.Write(bytes, 0, bytes.Length);
        }

        public static string GetString(Stream stream)
        {
            var len = GetInt(stream);
            var bytes = new byte[len];
            ReadAll(stream, bytes);
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// A single zero byte, which GetLong reads back as a size of 0 and returns as 0.
        /// </summary>
        public static void PutNull(Stream stream)
        {
            stream.WriteByte(0);
        }

        public static void PutLong(long val, Stream stream)
        {
           // BitConverter uses the machine's byte order, so both ends have to share it. The size
           // byte is 8 here.
           var b = BitConverter.GetBytes(val);
           stream.WriteByte((byte)b.Length);
           stream.Write(b, 0, b.Length);
        }

        public static void PutInt(int val, Stream stream)
        {
            var b = BitConverter.GetBytes(val);
            stream.WriteByte((byte)b.Length);
            stream.Write(b, 0, b.Length);
        }

        public static long GetLong(Stream stream)
        {
            var n = stream.ReadByte();
            // A size byte of 0 yields 0. End of stream makes ReadByte return -1, which is returned
            // as is.
            if (n <= 0) return n;
            var bytes = new byte[n];
            ReadAll(stream, bytes);
            return BitConverter.ToInt64(bytes, 0);
        }

        public static int GetInt(Stream stream)
        {
            var bytes = new byte[stream.ReadByte()];
            ReadAll(stream, bytes);
            return BitConverter.ToInt32(bytes, 0);
        }

        // A network stream may hand the bytes on in parts: reads until bytes is full or the stream ends.
        static void ReadAll(Stream stream, byte[] bytes)
        {
            for (int n = 0, got = 1; n < bytes.Length && got > 0; n += got)
                got = stream.Read(bytes, n, bytes.Length - n);
        }

        public static void PutBytes(Stream s, byte[] bb)
        {
            // A null array is written like an empty one, as a length of 0 with no bytes after it.
            PutLong(bb == null ? 0 : bb.Length, s);
            if (bb!=null)
              s.Write(bb, 0, bb.Length);
        }

        public static byte[]GetBytes(Stream s)
        {
            // Needs a seekable stream. It returns null at the end, when the length is 0 or less,
            // or when one read yields fewer bytes than the length.
            if (s.Position >= s.Length) return null;
            long len = GetLong(s);
            if (len <= 0)
                return null;
            byte[] bb = new byte[len];
            if (s.Read(bb, 0, bb.Length) != len)
                return null;
            return bb;
        }

    }
}
