/*
 * Reads each image file named in image.txt and prints, page by page, the text of every field that
 * a native library pulls out of it using the format files given on the command line. Main drives a
 * fixed order of calls: initialise, register every format file, then for each page load the image,
 * correct skew, pick the best-matching format with rotation, read all fields, and finally
 * terminate. Any nonzero status from initialisation or format registration goes through ErrorMsg,
 * which ends the process at once. File names cross into the native code as zero-terminated byte
 * arrays built by GetSJISCodeBytes, and field text comes back through one shared StringBuilder.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace CAPISample_VB
{
    /// <summary>
    /// Holds the P/Invoke declarations, the error helper, the entry point and the byte-conversion
    /// helper. Every native call returns an int status that the callers treat as success when it is
    /// zero.
    /// </summary>
    internal static class Module1
    {
        //
        // Definitions of functions provided from the "idrcform64.dll"
        //

        [System.Runtime.InteropServices.DllImport("idrcform64.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        public static extern int IDRCInitExtractFields(int intSize);
        /// <summary>
        /// All imports share the same attribute settings. ExactSpelling stops the runtime from
        /// searching for A or W suffixed names, so each entry point must exist under exactly this
        /// name. File names are declared as byte[] rather than string, so the caller picks the
        /// encoding and must supply the terminating zero.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("idrcform64.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        public static extern int IDRCSetExtractImage(byte[] FileName, int page);
        [System.Runtime.InteropServices.DllImport("idrcform64.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        public static extern int IDRCSetExtractDib(ref object pDIB, int xres, int yres);
        [System.Runtime.InteropServices.DllImport("idrcform64.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        public static extern int IDRCLoadExtractFields(byte[] FileName);
        [System.Runtime.InteropServices.DllImport("idrcform64.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        public static extern int IDRCAddFormatFile(byte[] FileName);
        [System.Runtime.InteropServices.DllImport("idrcform64.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        public static extern int IDRCAddFormatFileEx(byte[] FileName, int pNum);
        [System.Runtime.InteropServices.DllImport("idrcform64.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        public static extern int IDRCGetFormatFilesNumber();
        [System.Runtime.InteropServices.DllImport("idrcform64.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        public static extern int IDRCSetMatchFormat();
        /// <summary>
        /// lastDirect is passed by reference so the library can write the rotation it applied back
        /// into the caller's variable; the return value is used as the index of the matched format.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("idrcform64.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        public static extern int IDRCSetMatchFormatWithRotateImage(ref int lastDirect);
        [System.Runtime.InteropServices.DllImport("idrcform64.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        public static extern int IDRCGetExtractFieldsNumber();
        /// <summary>
        /// With CharSet.Ansi the StringBuilder is marshaled as an ANSI buffer sized by its
        /// capacity. The size argument should not exceed that capacity, which is why Main passes
        /// 1024 to match fBuf.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("idrcform64.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        public static extern int IDRCGetOneExtractFieldText(int num, StringBuilder buf, int size);
        [System.Runtime.InteropServices.DllImport("idrcform64.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        public static extern int IDRCTerminateExtractFields();
        [System.Runtime.InteropServices.DllImport("idrcform64.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        public static extern int IDRCSetRecogDib(ref object pDIB, int xres, int yres);
        [System.Runtime.InteropServices.DllImport("idrcform64.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        public static extern int IDRCDeleteFormatFile(int n);
        [System.Runtime.InteropServices.DllImport("idrcform64.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        public static extern void IDRCChangeCheckThresh(int thresh);
        [System.Runtime.InteropServices.DllImport("idrcform64.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        public static extern void IDRCBcSetChkMark(int flag);
        [System.Runtime.InteropServices.DllImport("idrcform64.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        public static extern int IDRCSetFormatMatchThresh(int thresh);
        [System.Runtime.InteropServices.DllImport("idrcform64.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        public static extern int IDRCCharUserCHANGE(byte[] FileName);
        /// <summary>
        /// lastAngle comes back by reference; Main prints it only when it is nonzero.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("idrcform64.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        public static extern int IDRCAutoSkewExtractImage(ref double lastAngle);
        [System.Runtime.InteropServices.DllImport("idrcform64.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        public static extern int IDRCGetFieldImage(int num, byte[] FileName, int fileType, int flag);
        [System.Runtime.InteropServices.DllImport("idrcform64.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        public static extern int IDRCIsWritten(int num, int threshDot, ref int flag);
        [System.Runtime.InteropServices.DllImport("idrcform64.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        public static extern int IDRCGetExtractDib();
        [System.Runtime.InteropServices.DllImport("idrcform64.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        public static extern int IDRCGetExtractImage(byte[] FileName, int nType, int nPage);
        [System.Runtime.InteropServices.DllImport("idrcform64.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        public static extern int IDRCGetMatchPercent();
        [System.Runtime.InteropServices.DllImport("idrcform64.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        public static extern int IDRCGetFormatFileName(int num);
        [System.Runtime.InteropServices.DllImport("idrcform64.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        public static extern int IDRCGetLastFormAngle();
        [System.Runtime.InteropServices.DllImport("idrcform64.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        public static extern int IDRCGetLastFormRotateDirect();
        [System.Runtime.InteropServices.DllImport("idrcform64.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        public static extern int IDRCGetFieldImageRect(int num, int frameFlag, ref IDR_RECT rect);
        [System.Runtime.InteropServices.DllImport("idrcform64.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        public static extern int IDRCCheckData(int num, ref int pbRet);
        [System.Runtime.InteropServices.DllImport("idrcform64.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        public static extern int IDRCGetNumOfSubFields(int num, ref int pnNum);
        [System.Runtime.InteropServices.DllImport("idrcform64.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        public static extern int IDRCGetOneExtractFieldCharInfo(int num, int n, ref int flag);
        [System.Runtime.InteropServices.DllImport("idrcform64.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        public static extern int IDRCGetOneExtractFieldCharRect(int num, int n, ref IDR_RECT rect);



        //
        // Modele level functions
        //
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining | System.Runtime.CompilerServices.MethodImplOptions.NoOptimization)]
        public static void ErrorMsg(int ret, string msg)
        {
            // Zero means success, so only a nonzero status prints "status:message" and stops the
            // program.
            if (ret != 0)
            {
                System.Console.WriteLine(Conversions.ToString(ret) + ":" + msg);
                // EndApp terminates the process here, so nothing after a failing ErrorMsg call
                // runs, including IDRCTerminateExtractFields.
                Microsoft.VisualBasic.CompilerServices.ProjectData.EndApp();
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining | System.Runtime.CompilerServices.MethodImplOptions.NoOptimization)]
        [STAThread]
        public static void Main(string[] cmdArgs)
        {
            // lastAngle and lastDirect are declared once and passed by reference on every page, so
            // what gets printed is whatever the last native call left in them.
            double lastAngle = default;
            int lastDirect = default;
            string fname;
            int ret;
            StreamReader sr = null;
            // One 1024-character buffer is reused for every field on every page. The capacity must
            // stay in step with the size argument at the IDRCGetOneExtractFieldText call.
            StringBuilder fBuf = new StringBuilder(1024);

            // batch process for *.jpg *.tif
            // and continues page by page 

            if (cmdArgs.GetLength(0) < 1)
            {
                // With no arguments, the usage text is printed and EndApp stops the process before
                // any native call is made.
                Console.WriteLine("使用方法：XXX.exe 001.fmt [002.fmt ...]");
                Console.WriteLine("機    能：jpgやtifファイルをフォーマット(001.fmt, 002.fmt)に従って");
                Console.WriteLine("          フィールド認識を行い，結果をコンソールに出力する");
                Console.WriteLine("          画像ファイル名はimage.txtに格納しておく必要がある");
                Microsoft.VisualBasic.CompilerServices.ProjectData.EndApp();
            }


            //
            // initialize idr functions
            //
            ret = IDRCInitExtractFields(3);
            // The process exits here if initialisation does not return zero.
            ErrorMsg(ret, "初期化エラー2");

            //
            // プログラム引数で指定したすべてのフォーマットファイルを登録する
            //
            for (int i = Information.LBound(cmdArgs, 1), loopTo = Information.UBound(cmdArgs, 1); i <= loopTo; i++)
            {
                // LBound to UBound covers every argument, so each argument is registered in order
                // as one format file. The first failure ends the process.
                Console.WriteLine(cmdArgs[i]);
                ret = IDRCAddFormatFile(GetSJISCodeBytes(cmdArgs[i]));
                ErrorMsg(ret, "IDRCAddFormatFile エラー(" + cmdArgs[i] + ")");
            }

            // check format file number (must equal to cmdArgs.GetLength(0))
            Console.WriteLine("フォーマットファイル数：" + Conversions.ToString(IDRCGetFormatFilesNumber()));

            //
            // recognize all images one by one
            //

            try
            {
                // open finename list
                string argfile = "image.txt";
                // The list file is opened relative to the current working directory. If it is
                // missing, the exception goes to the catch below, so termination and the closing
                // message are skipped.
                sr = new StreamReader(argfile);
                // ReadLine returns null only at end of stream, so each line, including an empty
                // one, is tried as an image file name.
                while ((fname = sr.ReadLine()) is object)
                {
                    // read first page
                    int page = 1;

                    // while we can read a page
                    while (IDRCSetExtractImage(GetSJISCodeBytes(fname), page) == 0)
                    {
                        // Pages are counted from 1, and the loop stops at the first nonzero return
                        // from IDRCSetExtractImage. A file that cannot be loaded at all therefore
                        // prints no header. For a three-page file, pages 1 to 3 succeed and page 4
                        // ends the loop.
                        Console.WriteLine("\r\n\r\n-----" + fname + "の" + Conversions.ToString(page) + "ページ-----");

                        // automatic skew correction
                        ret = IDRCAutoSkewExtractImage(ref lastAngle);
                        // The status from skew correction is stored in ret but then overwritten by
                        // the next call without being checked.
                        if (lastAngle != 0d)
                        {
                            // print current skew
                            Console.WriteLine(Conversions.ToString(lastAngle) + "度の傾き補正を行いました");
                        }

                        // 画像を回転して最もマッチングの良いフォーマットを決定する
                        ret = IDRCSetMatchFormatWithRotateImage(ref lastDirect);
                        if (lastDirect != 0)
                        {
                            Console.WriteLine("自動回転を行いました(" + Conversions.ToString(lastDirect) + ")");
                        }
                        // ret is treated as a zero-based format index, so a return of 0 is
                        // reported as format 1. checked makes an overflowing addition throw into
                        // the catch block.
                        Console.WriteLine(Conversions.ToString(checked(ret + 1)) + "番目のフォーマットがマッチ");

                        // フィールドの認識結果を出力
                        for (int i = 0, loopTo1 = checked(IDRCGetExtractFieldsNumber() - 1); i <= loopTo1; i++)
                        {
                            // The field index runs from 0 to count minus 1, and the call writes
                            // the text into the shared buffer.
                            ret = IDRCGetOneExtractFieldText(i, fBuf, 1024);
                            if (ret == 0)
                            {
                                Console.WriteLine("field(" + Conversions.ToString(i) + "):" + fBuf.ToString());
                            }
                            else
                            {
                                // On a nonzero status only the code is printed, because the buffer
                                // may still hold the previous field's text.
                                Console.WriteLine("field(" + Conversions.ToString(i) + ")：エラー(" + Conversions.ToString(ret) + ")");
                            }
                        }

                        // read next page
                        page = checked(page + 1);
                    }
                }

                // terminate library
                ret = IDRCTerminateExtractFields();
                // Termination runs only after every line of image.txt has been processed without
                // an exception.
                Console.WriteLine("\r\n\r\n終了");
            }
            catch (Exception ex)
            {
                // The exception is recorded in the Visual Basic Err state, reported on the
                // console, then cleared, so the program continues to finally and returns normally.
                Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                Console.WriteLine("The file could not be read:");
                Console.WriteLine(ex.Message);
                Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
            finally
            {
                // sr stays null when the StreamReader constructor throws, so the check keeps Close
                // from being called on null.
                if (sr != null)
                {
                    sr.Close();
                }
            }
        }

        /// <summary>
        /// Four 16-bit fields in declaration order (origin x, y, width and height), 8 bytes in all.
        /// The native rectangle calls fill it by reference, so its layout must match what they
        /// expect.
        /// </summary>
        public struct IDR_RECT
        {
            public short x0;
            public short y0;
            public short width;
            public short height;
        }

        /// <summary>
        /// Turns a string into the zero-terminated byte array that the byte[] imports expect.
        /// </summary>
        public static byte[] GetSJISCodeBytes(string strings)
        {
            // The string is encoded with Encoding.Default, so the bytes depend on the runtime's
            // default encoding rather than on a fixed code page.
            byte[] bytes = Encoding.Default.GetBytes(strings);
            // CopyArray keeps the existing bytes and zero-fills the new ones, so the result is two
            // bytes longer. For "a.fmt", 5 bytes become an array of 7 whose last two entries are
            // 0.
            bytes = (byte[])Microsoft.VisualBasic.CompilerServices.Utils.CopyArray(bytes, new byte[checked(bytes.GetLength(0) + 1 + 1)]);
            // This writes a zero to the last slot, which CopyArray has already zeroed. The array
            // therefore always ends in two zero bytes.
            bytes[checked(bytes.GetLength(0) - 1)] = 0;
            return bytes;
        }
    }
}
