/*
 * Checks and stores uploaded images that arrive as base64 data URLs. saveFileFromBase64 runs the
 * steps in order: the MIME type from the URL prefix goes through checkName, and the decoded bytes
 * must start with one of the png or jpg prefixes in exts. The bytes are then written under ~/tmp
 * and scanned by checkVirus, and only after that is a tbl_Files row saved. Each rejection is
 * raised as a UserErrorException.
 */
using EDMs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.IO;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Web.Hosting;

namespace BLL.Process
{
    public class FileHelper
    {
        /// <summary>
        /// One entry of the signature table. Every extension in types shares the hex prefixes in
        /// head, which are lower case to match the comparison in CheckFileExtension.
        /// </summary>
        public class ExtInfo
        {
            public string[] types { get; set; }
            public string[] head { get; set; }
        }
        public const int Type_FORM = 0;
        public const int Type_IMAGE = 1;
        static ExtInfo[] exts = new ExtInfo[] {
            new ExtInfo(){types=new string[]{"png"},head=new string[]{"89504e470d0a1a0a"}},
            new ExtInfo(){types=new string[]{"pdf"},head=new string[]{"25504446"}},
            new ExtInfo(){types=new string[]{ "zip"},head=new string[]{"504b0304"}
            },new ExtInfo(){types=new string[]{ "docx","pptx","xlsx"},head=new string[]{"504b030414000600"}
            },new ExtInfo(){
                types= new string[]{"txt"},
                head =new string[]{ "efbbbf","fffe","feff","fffe0000","0000feff","0efeff"}
            },
            new ExtInfo(){
                types= new string[]{"doc","xls","ppt","msi","msg"},
                head =new string[]{ "d0cf11e0a1b11ae1"}
            },
            new ExtInfo(){
                types= new string[]{"7z"},
                head =new string[]{ "377abcaf271c"}
            },
            new ExtInfo(){
                types= new string[]{"m2p","vob","mpg","mpeg"},
                head =new string[]{ "000001ba","000001b3"}
            },
            new ExtInfo(){
                types= new string[]{"mp4"},
                head =new string[]{ "6674797069736f6d	"}
            },
            new ExtInfo(){
                types= new string[]{"gif"},
                head =new string[]{ "474946383761", "474946383961"}
            },
            new ExtInfo(){
                types= new string[]{"jpg","jpeg"},
                head =new string[]{ "ffd8ffdb","ffd8ffe000104a4649460001", "ffd8ffee", "ffd8ffe1","ffd8ffe0"}
            },
            new ExtInfo(){
                types= new string[]{"rar"},
                head =new string[]{ "526172211a0700", "526172211a070100"}
            },
            new ExtInfo(){
                types= new string[]{"mp3"},
                head =new string[]{ "494433","fffb","fff3","fff2"}
            },
            new ExtInfo(){
                types= new string[]{"mkv"},
                head =new string[]{"1a45dfa3"}
            },
            new ExtInfo(){
                types= new string[]{"xml"},
                head=new string [] {
                    "3c3f786d6c20" //<?xml<sp>
                    , "3c003f0078006d006c0020"  //<?x?<sp>
                    , "003c003f0078006d006c0020"  //<?x?<sp>
                    , "3c0000003f000000780000006d0000006c00000020000000"  //<????<sp>
                    , "0000003c0000003f000000780000006d0000006c00000020"  //<?<sp>
                    , "4c6fa7949340"  //EBCDIC $4C ??@
                }

            }
        };
        /// <summary>
        /// Returns null for null or empty input. For "data:image/png;base64,AAAA" the name becomes
        /// "image/png" and the content is the decoded "AAAA". Input without the data: prefix keeps
        /// the whole string as the name, which checkName rejects.
        /// </summary>
        public static EDMs.tbl_Files saveFileFromBase64(string i, EDMs.DashboardAppDataEntities db, string username, int type = Type_FORM)
        {
            if (string.IsNullOrEmpty(i))
                return null;
            tbl_Files f = new tbl_Files();
            f.Username = username;
            string name = Regex.Replace(i, @"data\:(.*?);base64,.*", "$1");
            checkName(name);
            byte[] content = Convert.FromBase64String(Regex.Replace(i, @"data.*?;base64,", ""));
            // A failed signature check throws before anything is written, so there is no file to
            // delete.
            if (!CheckFileExtension(content, new List<string>() { "png", "jpg", "jpeg" })) ExceptionThrow();
            // Path.GetFileName keeps only the part after the last slash, so "image/png" is written
            // as ~/tmp/png.
            string tmp = System.IO.Path.Combine(HostingEnvironment.MapPath("~/tmp"), Path.GetFileName(name));
            System.IO.File.WriteAllBytes(tmp, content);
            // The scanner works on a file on disk, so the bytes are written before the row is
            // saved.
            checkVirus(tmp);
            f.FileName = name;
            f.Data = content;
            f.GUID = Guid.NewGuid();
            f.DateTime = DateTime.Now;
            f.Type = type;
            db.tbl_Files.Add(f);
            db.SaveChanges();
            return f;
        }

        /// <summary>
        /// Only the five listed MIME types pass, compared without regard to case; null or any other
        /// value throws. Bmp, gif and icon types pass here but then fail the png/jpg byte check in
        /// saveFileFromBase64.
        /// </summary>
        public static void checkName(string name)
        {
            if (name != null)
            {
                name = name.ToLower();
                if (name == "image/png" || name == "image/jpeg" || name == "image/bmp" || name == "image/gif" || name == "image/x-icon")
                    return;
            }
            throw new UserErrorException("لوگو باید حتما در فرمت png یا jpg باشد");
        }
        /// <summary>
        /// Compares the start of content with the hex prefixes of every table entry whose types
        /// overlap list. When list holds "*", all entries are used.
        /// </summary>
        public static bool CheckFileExtension(byte[] content, List<string> list)
        {
            int headStart = 0;
            int headLenth = content.Length;
            // At most the first 24 bytes are turned into hex. A 100-byte file gives 48 characters
            // and a 10-byte file gives 20, so against a 10-byte file any prefix longer than 20
            // characters fails. Empty content matches nothing.
            if (content.Length > 24)
            {
                headStart = content.Length - 24;
                headLenth = 24;
            }
            var headBuf = content.Skip(headStart).Take(headLenth).ToArray();
            var headBytes = content.Take(headLenth).ToArray();

            string headerHex = BitConverter.ToString(headBytes).Replace("-", "");
            string endHex = BitConverter.ToString(headBuf).Replace("-", "");
            return exts.Where(m => m.types.Intersect(list.ToArray()).Any() || list.Contains("*")).SelectMany(m => m.head).Any(head =>
            {
                if (head.Length > headerHex.Length)
                    return false;
                return headerHex.ToLower().Substring(0, head.Length) == head;
            });

        }

        /// <summary>
        /// Runs the Windows Defender command-line scanner on the file and waits for it to end. Exit
        /// code 2 is taken as a finding, which deletes the file and throws.
        /// </summary>
        public static void checkVirus(string filePath)
        {
            // Only the UserErrorException from a finding leaves this method. Any other error, such
            // as the scanner not being found, is ignored and the file is accepted.
            try
            {
                var p = System.Diagnostics.Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Windows Defender\MpCmdRun.exe")) { UseShellExecute = false, Arguments = "-Scan -ScanType 3 -File \"" + filePath + "\" -DisableRemediation", RedirectStandardOutput = true });

                p.WaitForExit();
                Boolean result = p.ExitCode == 2;
                p.Close();

                if (result)
                    ExceptionThrow(filePath, "فایل با محتوای مشکوک");


            }
            catch (UserErrorException) { throw; }
            catch (Exception) { }

        }
        /// <summary>
        /// Uses the given message or a default one. When a path is given, the file is deleted
        /// before the exception is thrown.
        /// </summary>
        private static void ExceptionThrow(string file = null, string msg = null)
        {
            var e = new UserErrorException(msg ?? "فایل با پسوند غیر مجاز");
            if (file != null)
                File.Delete(file);
            throw e;
        }
    }
}
