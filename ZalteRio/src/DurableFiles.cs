using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace ZalteRio
{
    /// <summary>Crash-consistent file writes. Direct File.WriteAllBytes has no ordering
    /// edge between the clear/write and rename: power loss can leave a zero-length or
    /// partial document and the old document is already destroyed.</summary>
    public static class DurableFiles
    {
        public const string TmpSuffix = ".tmp";
        // A first write has no document to lose. Its temporary file takes this suffix, which
        // RecoverInterrupted never promotes, so a first write cut short is not installed.
        private const string NewSuffix = ".new";
        private static readonly bool Windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
        private const int MoveReplaceExisting = 1;
        private const int MoveWriteThrough = 8;
        private const int MoveRetries = 8;
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool MoveFileEx(string existingFileName, string newFileName, int flags);

        public static void Write(string path, byte[] bytes)
        {
            // The tmp name is fixed per target. RecoverInterrupted relies on this: it strips the
            // suffix to find the target. A first write, with no target yet, uses NewSuffix.
            string tmp = path + (File.Exists(path) ? TmpSuffix : NewSuffix);
            using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
            {
                fs.Write(bytes, 0, bytes.Length);
                // Flush(true) pushes the bytes to the disk before the rename. Without it a rename
                // could land ahead of the data after power loss.
                fs.Flush(true);
            }
            if (Windows)
            {
                for (int attempt = 0; attempt < MoveRetries; attempt++)
                {
                    try
                    {
                        // WriteThrough makes the call return only once the move itself is on disk.
                        if (MoveFileEx(tmp, path, MoveReplaceExisting | MoveWriteThrough))
                            return;
                    }
                    catch (Exception)
                    {
                        // A throw here, for example no kernel32 to load, stops the retries and
                        // falls through to the managed path below.
                        break;
                    }
                    // The waits are 5, 15, 25 … 65 ms, and there is none after the last try. The
                    // retries ride out short locks from readers or scanners.
                    if (attempt + 1 < MoveRetries) Thread.Sleep(5 + attempt * 10);
                }
            }
            if (File.Exists(path))
            {
                try { File.Replace(tmp, path, null); }
                catch (Exception) { File.Delete(path); File.Move(tmp, path); }
            }
            else File.Move(tmp, path);
        }

        public static void Append(string path, string text)
        {
            byte[] bytes = new UTF8Encoding(false).GetBytes(text ?? "");
            bool repairNewline = false;
            FileInfo info = new FileInfo(path);
            // An existing file whose last byte is not LF gets CRLF first, so the new text starts
            // on its own line.
            if (info.Exists && info.Length > 0)
                using (FileStream read = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite, 1))
                {
                    read.Seek(-1, SeekOrigin.End);
                    repairNewline = read.ReadByte() != 10;
                }
            using (FileStream fs = new FileStream(path, FileMode.Append, FileAccess.Write,
                FileShare.Read, 4096))
            {
                if (repairNewline) { fs.WriteByte(13); fs.WriteByte(10); }
                fs.Write(bytes, 0, bytes.Length);
                fs.Flush(true);
            }
        }

        public static FileStream OpenShared(string path)
        {
            // The file is opened with Write and Delete sharing so reading never blocks a
            // concurrent Write, Append or replace.
            return new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete, 4096);
        }

        public static string[] ReadAllLinesShared(string path)
        {
            List<string> lines = new List<string>();
            using (FileStream fs = OpenShared(path))
            using (StreamReader reader = new StreamReader(fs, new UTF8Encoding(false), true))
                for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
                    lines.Add(line);
            return lines.ToArray();
        }

        /// <summary>Finish complete tmp files left by a process/power interruption.
        /// Empty tmp files are skipped, and a tmp file is never moved over an existing
        /// document.</summary>
        public static List<string> RecoverInterrupted(string dir)
        {
            List<string> recovered = new List<string>();
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return recovered;
            foreach (string tmp in Directory.GetFiles(dir, "*" + TmpSuffix))
            {
                try
                {
                    string target = tmp.Substring(0, tmp.Length - TmpSuffix.Length);
                    // A tmp file is finished only when its target is gone, meaning the
                    // interruption came between delete and move. An empty tmp file may be a write
                    // cut short, so it is skipped.
                    if (target.Length == 0 || File.Exists(target)) continue;
                    if (new FileInfo(tmp).Length == 0) continue;
                    File.Move(tmp, target);
                    recovered.Add(Path.GetFileName(target));
                }
                catch (Exception) { }
            }
            return recovered;
        }
    }
}
