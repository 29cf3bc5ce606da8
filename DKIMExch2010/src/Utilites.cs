/*
 * Provides static helpers for building and parsing MIME mail: unfolding and decoding RFC 2047
 * encoded header words, Base64, quoted-printable and uuencoded bodies, encoding file names,
 * wrapping text, parsing header fields and their parameters, generating Message-ID and Content-ID
 * values, and mapping between charset names and code pages. Most encode and decode routines use a
 * two-pass pattern: a first call with a null output array only counts bytes, the caller allocates
 * an array of that size, and a second call fills it. The static fields hold shared tables: the
 * Base64 alphabet, the line width of 76 with its CRLF and CRLF-tab breakers, and the
 * charset/code-page pairs. A separate group of v methods hashes an interleaved string with MD5 and
 * compares the hex result, and checks the timestamps of an assembly file against the current time.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Resources;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32;

namespace EvveLix
{
    /// <summary>
    /// Every member is static, so the class holds no per-instance state; the only shared state is
    /// the static fields, which are read but not changed by the methods here.
    /// </summary>
    class Utilites
    {
        /// <summary>
        /// Win32 call that writes the local computer name into the unmanaged buffer; dwSize goes in
        /// as the buffer capacity and on success comes back as the length of the name.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool GetComputerNameW(IntPtr pszName, ref UInt32 dwSize);

        /// <summary>
        /// Line width used when encoding file names, and the length at or above which NeedToEncode
        /// reports that a name must be encoded.
        /// </summary>
        public static int WrapLineAt = 76;
        public static string CRLF = "\r\n";
        /// <summary>
        /// A CRLF followed by a tab continues a folded header line, so this is the breaker passed
        /// when encoding file names that may run past one line.
        /// </summary>
        public static string CRLFTAB = "\r\n\t";
        /// <summary>
        /// Base64 alphabet as bytes, indexed by a 6-bit value in _encodeQuantum: index 0 gives 'A',
        /// 26 gives 'a', 52 gives '0', 62 gives '+' and 63 gives '/'.
        /// </summary>
        protected static byte[] encodeChars = System.Text.Encoding.Default.GetBytes("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/");

        /// <summary>
        /// Decodes Base64 text and reads the bytes with Encoding.Default; input that is not valid
        /// Base64 makes Convert.FromBase64String throw a FormatException.
        /// </summary>
        protected internal static String v(String vx)
        {
            byte[] vxx = System.Convert.FromBase64String(vx);
            return Encoding.Default.GetString(vxx, 0, vxx.Length);
        }

        /// <summary>
        /// Rejects the input early when b is false; otherwise the length checks below run before
        /// any splitting or hashing is done in v1.
        /// </summary>
        protected internal static bool v(String vx, String vxl, bool b)
        {
            if (!b)
                return false;

            // Strings longer than 2006 characters and empty strings return false without being
            // hashed.
            if (vx.Length > 2006)
                return false;

            if (vx.Length == 0)
                return false;

            return v1(vx, vxl, b);
        }

        /// <summary>
        /// Set once when the type is first used, by Base64-decoding a constant through v; v1 passes
        /// this value to v2 in place of its own vxl argument.
        /// </summary>
        private static string m_x = v("ezYxMDQ0Q0I2LTBGRjgtNGEwYy1BRDY0LTYyMTA5NkQxQjhGMX0=");
        public static String m_xl = "7BD6C6C44745AC4080C09CDC";

        /// <summary>
        /// Returns true when the MD5 of vx interleaved with vxl, written as uppercase hex, equals
        /// vx2 ignoring case. Example: vx "AB-" and vxl "xyz" interleave to "AxBy-z"; characters of
        /// vxl beyond the length of vx are dropped, and if vxl is shorter the rest of vx is
        /// appended alone.
        /// </summary>
        protected internal static bool v2(string vx, string vxl, string vx2)
        {
            StringBuilder sb = new StringBuilder();
            int i = 0;
            int ii = 0;
            while (i < vx.Length)
            {
                sb.Append(vx[i]);
                i++;
                // Takes one character of vxl after each character of vx while vxl still has
                // characters left.
                if (ii < vxl.Length)
                {
                    sb.Append((char)vxl[ii]);
                    ii++;
                }
            }
            Encoding DefEncoding = Encoding.Default;
            // The hashed bytes come from Encoding.Default, so characters outside ASCII turn into
            // bytes according to the machine's code page.
            byte[] b = DefEncoding.GetBytes(sb.ToString());
            //compute the hash data
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            byte[] hash = md5.ComputeHash(b);
            md5.Clear();
            StringBuilder sbs = new StringBuilder();
            for (int i1 = 0; i1 < hash.Length; i1++)
            {
                byte b1 = hash[i1];
                // "X2" writes each of the 16 hash bytes as two uppercase hex digits, giving 32
                // characters; the final compare ignores case, so lowercase input in vx2 also
                // matches.
                sbs.Append(b1.ToString("X2"));
            }
            string xltmp = sbs.ToString();
            return String.Compare(vx2, xltmp, true) == 0;
        }

        /// <summary>
        /// Splits vx at its last hyphen into a prefix and a suffix and asks v2 whether the suffix
        /// is the hash of the prefix combined with m_x.
        /// </summary>
        protected internal static bool v1(String vx, String vxl, bool b)
        {
            int i = vx.LastIndexOf('-');
            if (i == -1)
                return false;

            String vx1, vx2;

            // Example: "ABC-12-XYZ" has its last '-' at index 6, so vx1 is "ABC-12-" (the hyphen
            // stays in the hashed part) and vx2 is "XYZ".
            vx1 = vx.Substring(0, i + 1);
            vx2 = vx.Substring(i + 1);

            // The vxl argument is replaced here, so the value callers pass has no effect on the
            // result.
            vxl = m_x;

            // A string ending in '-' leaves vx2 empty and returns false.
            if (vx2.Length == 0 || vx1.Length == 0)
                return false;

            return v2(vx1, vxl, vx2);
        }

        /// <summary>
        /// Throws unless vx equals a Base64-decoded constant ignoring case; then reads the file
        /// time of the assembly holding t and throws if that time lies more than 2 days ahead of
        /// now or more than 36 days behind now. When it does not throw it returns false.
        /// </summary>
        protected internal static bool v(String vx, Type t)
        {
            // The expected value is Base64-decoded at each call through v before the
            // case-insensitive compare.
            if (String.Compare(vx, v("VHJ5SXQ="), true) != 0)
                throw new System.Exception(v(""));

            bool badKey = false;

            try
            {
                // Location is the path of the loaded assembly file; FileInfo then gives its
                // timestamps.
                Assembly a = Assembly.GetAssembly(t);

                string filePath = a.Location;

                FileInfo finfo = new FileInfo(filePath);

                DateTime dtt;
                DateTime dt;

                try
                {
                    dtt = finfo.LastWriteTime;

                    // Example: a file last written 40 days ago gives dtt + 36 days, which is still
                    // before now, so the flag is set; a file written yesterday passes both checks.
                    if (dtt.Ticks > (DateTime.Now.AddDays(2).Ticks))
                        badKey = true;

                    dtt = dtt.AddDays(36);

                    if (dtt.Ticks < DateTime.Now.Ticks)
                        badKey = true;
                }
                catch (Exception)
                {
                    // Reached only if reading LastWriteTime throws; the same two-day and 36-day
                    // tests are then applied to the creation time.
                    dt = finfo.CreationTime;

                    if (dt.Ticks > (DateTime.Now.AddDays(2).Ticks))
                        badKey = true;

                    dt = dt.AddDays(36);

                    if (dt.Ticks < DateTime.Now.Ticks)
                        badKey = true;
                }
            }
            catch (Exception)
            {
            }

            // Only the flag decides whether an exception is thrown; without it the method always
            // returns false.
            if (badKey)
                throw new Exception(v(""));

            return false;
        }
        #region DecodeItem
        /// <summary>
        /// TO DecodeItem
        /// </summary>
        /// <param name="pszSrc">Encoded String</param>
        /// <param name="charset">default charset</param>
        /// <param name="outset">String charset</param>
        /// <returns>String after decoded</returns>
        public static string DecodeItem(BufferPtr pszSrc, string charset, ref string outset)
        {
            // An empty source returns "" before outset is assigned, so outset keeps the caller's
            // value in that case.
            if (pszSrc.Length == 0)
                return "";

            // outset starts as the caller's charset and is replaced by each encoded-word charset
            // that Encoding.GetEncoding accepts.
            outset = charset;

            // The unfolding loop advances a Copy of pszSrc rather than pszSrc itself.
            BufferPtr pszSrctmp = pszSrc.Copy();

            // Unfolding only drops bytes or turns a line break plus one space or tab into a single
            // space, so the output never outgrows the source length.
            byte[] items = new byte[pszSrctmp.Length];

            BufferPtr p;
            int items_index = 0;

            // b records whether any "=?" appears; it decides how folded whitespace is kept and
            // whether encoded-word decoding runs at all.
            bool b = true;
            if (BufferPtr.strstr(pszSrctmp, "=?") == null)
                b = false;

            // Unfolds the header: CR and LF bytes are never copied, and a space or tab right after
            // a line break is consumed too. Only in plain text is one space written back, so
            // "Hello\r\n World" becomes "Hello World", while whitespace between two folded encoded
            // words is dropped and the words join.
            while (!pszSrctmp.Eof)
            {
                if (pszSrctmp.V == '\r')
                {
                    pszSrctmp++;
                    if (pszSrctmp.V == '\n')
                    {
                        pszSrctmp++;
                        if (pszSrctmp.V == ' ' || pszSrctmp.V == '\t')					// \r\n [sp]
                        {
                            pszSrctmp++;
                            if (b == false)
                            {
                                items[items_index] = (byte)' ';
                                items_index++;
                            }
                        }
                    }
                }
                else if (pszSrctmp.V == '\n')
                {
                    pszSrctmp++;
                    if (pszSrctmp.V == ' ' || pszSrctmp.V == '\t')					// \n [sp]
                    {
                        pszSrctmp++;
                        if (b == false)
                        {
                            items[items_index] = (byte)' ';
                            items_index++;
                        }
                    }
                }
                else
                {
                    items[items_index] = pszSrctmp.V;
                    items_index++;
                    pszSrctmp++;
                }
            }



            // An unknown or empty charset name makes GetEncoding throw; the exception is ignored
            // and Encoding.Default is used instead.
            Encoding encoding = null;
            try { encoding = Encoding.GetEncoding(charset); } catch (Exception) { }

            if (encoding == null)
                encoding = Encoding.Default;

            // Without any "=?" the unfolded bytes are simply decoded with the chosen encoding.
            if (!b)
                return encoding.GetString(items, 0, items_index);



            // Trims items to the bytes actually written so that the search below does not run into
            // the unused zero-filled tail.
            if (items_index < items.Length)
            {
                byte[] dataToDecode1;
                dataToDecode1 = new byte[items_index];
                System.Buffer.BlockCopy(items, 0, dataToDecode1, 0, items_index);
                items = dataToDecode1;
            }

            // The byte array is assigned to a BufferPtr here, and the rest of the method walks
            // that new buffer instead of the original source.
            pszSrc = items;

            BufferPtr pStart = pszSrc;
            StringBuilder sb = new StringBuilder();
            // Each "=?" starts an encoded word of the form =?charset?B|Q?text?=; any plain text
            // before it is appended using the current encoding.
            while ((p = BufferPtr.strstr(pStart, "=?")) != null)
            {
                int l = p - pStart;
                if (l > 0)
                {
                    sb.Append(encoding.GetString(pStart.Buffer, pStart.Index, l));
                }
                p += "=?".Length;
                BufferPtr pbuf;
                // The charset name ends at the next '?'; if there is none, decoding stops and the
                // tail step appends everything from pStart as plain text.
                pbuf = p.IndexOf((byte)'?');
                if (pbuf == null)
                    break;

                string charseta = encoding.GetString(p.Buffer, p.Index, pbuf - p);
                pbuf++;

                // If the charset is unknown, the previous encoding stays in use and outset is not
                // changed.
                try
                {
                    encoding = Encoding.GetEncoding(charseta);
                    outset = charseta;
                }
                catch (Exception) { }

                if (encoding == null)
                    encoding = Encoding.Default;

                bool bQ = false;
                // The encoding letter is read through IV and compared with 'b' for Base64 and 'q'
                // for quoted-printable; any other letter stops decoding at this word.
                if (pbuf.IV == 'b')
                    bQ = false;
                else if (pbuf.IV == 'q')
                    bQ = true;
                else
                    break;
                pbuf++;
                if (pbuf.V != '?')
                    break;
                pbuf++;

                p = pbuf.Copy();
                // The payload runs up to "?="; without that terminator decoding stops, and an
                // empty payload appends nothing but still moves past the word.
                pbuf = BufferPtr.strstr(p, "?=");
                if (pbuf == null)
                    break;

                if (pbuf - p > 0)
                {
                    byte[] dataToDecode = new byte[pbuf - p];
                    System.Buffer.BlockCopy(p.Buffer, p.Index, dataToDecode, 0, (pbuf - p));

                    if (bQ)
                    {
                        int len = dataToDecode.Length;
                        // In Q encoding an underscore stands for a space, so underscores are
                        // replaced before the hex escapes are decoded.
                        for (int i = 0; i < len; i++)
                        {
                            if (dataToDecode[i] == '_')
                                dataToDecode[i] = (byte)' ';
                        }

                        byte[] dataDecoded = null;
                        // Two-pass call: the null array makes DecodeQ return only the decoded
                        // length, then the sized array is filled by the second call.
                        int numBytesDecoded = DecodeQ(dataToDecode, ref dataDecoded);
                        dataDecoded = new byte[numBytesDecoded];
                        DecodeQ(dataToDecode, ref dataDecoded);
                        sb.Append(encoding.GetString(dataDecoded, 0, dataDecoded.Length));
                    }
                    else
                    {
                        byte[] dataDecoded = null;
                        int numBytesDecoded = DecodeBase64(dataToDecode, ref dataDecoded);
                        dataDecoded = new byte[numBytesDecoded];
                        DecodeBase64(dataToDecode, ref dataDecoded);
                        sb.Append(encoding.GetString(dataDecoded, 0, dataDecoded.Length));
                    }
                }

                // Decoding resumes after "?="; text up to the next "=?" is appended as plain text
                // in the next round.
                pbuf += "?=".Length;

                pStart = pbuf.Copy();
            }
            // Appends whatever is left after the last complete word. After a break this starts at
            // the last "=?", so a malformed word is kept as raw text.
            if (!pStart.Eof)
                sb.Append(encoding.GetString(pStart.Buffer, pStart.Index, pStart.Length));

            return sb.ToString();
        }

        #endregion //DecodeItem

        #region DecodeBase64

        /// <summary>
        /// Copies only Base64 alphabet characters and '=' from src[startIndex, startIndex+srcLen)
        /// into dest and returns how many were kept; other bytes such as CR, LF and spaces are
        /// dropped. With a null dest it only counts, e.g. "QU\r\nJD" gives 4.
        /// </summary>
        public static int _SetDecodeBuffer(byte[] src, int startIndex, int srcLen, ref byte[] dest)
        {
            int i;
            int j;
            byte ch;
            int len = 0;
            for (j = 0, i = startIndex; i < (startIndex + srcLen); i++)
            {
                ch = src[i];

                switch (ch)
                {
                    case (byte)'+':
                    case (byte)'/':
                    case (byte)'0':
                    case (byte)'1':
                    case (byte)'2':
                    case (byte)'3':
                    case (byte)'4':
                    case (byte)'5':
                    case (byte)'6':
                    case (byte)'7':
                    case (byte)'8':
                    case (byte)'9':
                    case (byte)'A':
                    case (byte)'B':
                    case (byte)'C':
                    case (byte)'D':
                    case (byte)'E':
                    case (byte)'F':
                    case (byte)'G':
                    case (byte)'H':
                    case (byte)'I':
                    case (byte)'J':
                    case (byte)'K':
                    case (byte)'L':
                    case (byte)'M':
                    case (byte)'N':
                    case (byte)'O':
                    case (byte)'P':
                    case (byte)'Q':
                    case (byte)'R':
                    case (byte)'S':
                    case (byte)'T':
                    case (byte)'U':
                    case (byte)'V':
                    case (byte)'W':
                    case (byte)'X':
                    case (byte)'Y':
                    case (byte)'Z':
                    case (byte)'a':
                    case (byte)'b':
                    case (byte)'c':
                    case (byte)'d':
                    case (byte)'e':
                    case (byte)'f':
                    case (byte)'g':
                    case (byte)'h':
                    case (byte)'i':
                    case (byte)'j':
                    case (byte)'k':
                    case (byte)'l':
                    case (byte)'m':
                    case (byte)'n':
                    case (byte)'o':
                    case (byte)'p':
                    case (byte)'q':
                    case (byte)'r':
                    case (byte)'s':
                    case (byte)'t':
                    case (byte)'u':
                    case (byte)'v':
                    case (byte)'w':
                    case (byte)'x':
                    case (byte)'y':
                    case (byte)'z':
                    case (byte)'=':
                        if (dest != null)
                        {
                            dest[j] = ch;
                        }
                        j++;
                        break;
                    default:
                        break;
                }
            }
            len = j;
            return len;
        }

        /// <summary>
        /// Same filter as the ranged overload, applied to the whole of src.
        /// </summary>
        public static int _SetDecodeBuffer(byte[] src, ref byte[] dest)
        {
            int i;
            int j;
            byte ch;
            int len = src.Length;
            for (j = 0, i = 0; i < len; i++)
            {
                ch = src[i];

                switch (ch)
                {
                    case (byte)'+':
                    case (byte)'/':
                    case (byte)'0':
                    case (byte)'1':
                    case (byte)'2':
                    case (byte)'3':
                    case (byte)'4':
                    case (byte)'5':
                    case (byte)'6':
                    case (byte)'7':
                    case (byte)'8':
                    case (byte)'9':
                    case (byte)'A':
                    case (byte)'B':
                    case (byte)'C':
                    case (byte)'D':
                    case (byte)'E':
                    case (byte)'F':
                    case (byte)'G':
                    case (byte)'H':
                    case (byte)'I':
                    case (byte)'J':
                    case (byte)'K':
                    case (byte)'L':
                    case (byte)'M':
                    case (byte)'N':
                    case (byte)'O':
                    case (byte)'P':
                    case (byte)'Q':
                    case (byte)'R':
                    case (byte)'S':
                    case (byte)'T':
                    case (byte)'U':
                    case (byte)'V':
                    case (byte)'W':
                    case (byte)'X':
                    case (byte)'Y':
                    case (byte)'Z':
                    case (byte)'a':
                    case (byte)'b':
                    case (byte)'c':
                    case (byte)'d':
                    case (byte)'e':
                    case (byte)'f':
                    case (byte)'g':
                    case (byte)'h':
                    case (byte)'i':
                    case (byte)'j':
                    case (byte)'k':
                    case (byte)'l':
                    case (byte)'m':
                    case (byte)'n':
                    case (byte)'o':
                    case (byte)'p':
                    case (byte)'q':
                    case (byte)'r':
                    case (byte)'s':
                    case (byte)'t':
                    case (byte)'u':
                    case (byte)'v':
                    case (byte)'w':
                    case (byte)'x':
                    case (byte)'y':
                    case (byte)'z':
                    case (byte)'=':
                        if (dest != null)
                        {
                            dest[j] = ch;
                        }
                        j++;
                        break;
                    default:
                        break;
                }
            }
            len = j;
            return len;
        }

        /// <summary>
        /// Decodes uuencoded text in the given range; a null dataDecoded makes it only count. Each
        /// outer pass collects up to four 6-bit values and turns them into three bytes.
        /// </summary>
        public static int DecodeUU(byte[] dataToDecode, int startIndex, int dataLen, ref byte[] dataDecoded)
        {
            int iReadyBytes = 0;
            // An empty range decodes to nothing.
            if (dataLen == 0) return iReadyBytes;
            int j;
            int totalBytes = 0;
            byte c;
            BufferPtr p = dataToDecode;
            p += startIndex;
            BufferPtr pEnd = p.Copy();
            pEnd += dataLen;
            while (p.Index != pEnd.Index)
            {
                byte[] _6bitDecoded;
                _6bitDecoded = new byte[4];
                j = 0;
                do
                {
                    c = p.GetByte();
                    p++;
                    // A backtick is treated as a space; since a space is only accepted inside a
                    // line (totalBytes > 0), it then decodes to the value 0.
                    if (c == 0x60)
                    {
                        c = (byte)' ';
                    }
                    else if ((c == '\r') || (c == '\n'))
                    {
                        // At a line break one further byte is skipped; a NUL there ends the group,
                        // otherwise totalBytes is reset so the next printable character is read as
                        // the length character of a new line.
                        if (p < pEnd)
                            p++;
                        if (p.GetByte() == 0)
                            break;
                        else
                            totalBytes = 0;
                    }
                    else if (c == 0)
                    {
                        break;
                    }
                    // The first character above space on a line gives the line length (c - 32, so
                    // 'M' gives 45) and is not output; later characters give 6-bit values.
                    if ((c > 32) || (totalBytes > 0))
                    {
                        c -= 32;
                        if (totalBytes == 0)
                        {
                            totalBytes = c;
                        }
                        else
                        {
                            _6bitDecoded[j] = c;
                            j++;
                        }
                    }
                } while ((p < pEnd) && (j < 4));
                // Three bytes are produced even when fewer than four values were collected, with
                // the missing ones left at 0, so the returned count is always a multiple of 3.
                if (dataDecoded != null)
                {
                    dataDecoded[iReadyBytes] = (byte)((_6bitDecoded[0] << 2) + (_6bitDecoded[1] >> 4));
                    dataDecoded[iReadyBytes + 1] = (byte)((_6bitDecoded[1] << 4) + (_6bitDecoded[2] >> 2));
                    dataDecoded[iReadyBytes + 2] = (byte)((_6bitDecoded[2] << 6) + _6bitDecoded[3]);
                }
                iReadyBytes += 3;
            }
            return iReadyBytes;
        }

        /// <summary>
        /// Filters the range to Base64 characters, then decodes it; with a null dataDecoded it
        /// returns only the decoded length for sizing the output array.
        /// </summary>
        public static int DecodeBase64(byte[] dataToDecode, int startIndex, int dataLen, ref byte[] dataDecoded)
        {
            int i, j;
            int cbRemained;
            int numBytesDecoded;
            byte[] group;
            byte[] decoded;

            decoded = new byte[3];

            // Fewer than 3 input bytes, or fewer than 3 valid Base64 characters after filtering,
            // decode to nothing.
            if (dataLen < 3)
            {
                return 0;
            }

            byte[] dataToDecode1 = null;

            cbRemained = Utilites._SetDecodeBuffer(dataToDecode, startIndex, dataLen, ref dataToDecode1);
            if (cbRemained < 3)
            {
                return 0;
            }
            dataToDecode1 = new byte[cbRemained];
            cbRemained = Utilites._SetDecodeBuffer(dataToDecode, startIndex, dataLen, ref dataToDecode1);
            // j counts the '=' padding characters at the end of the filtered text.
            for (j = 0; dataToDecode1[cbRemained - j - 1] == '='; ++j)
                ;
            // Each 4 characters carry 3 bytes and each '=' removes one. Example: "QUJD" gives
            // 4*3/4 - 0 = 3 bytes; "QQ==" gives 3 - 2 = 1 byte.
            numBytesDecoded = (cbRemained * 3) / 4 - j;

            dataToDecode = dataToDecode1;

            // Sizing pass: the length is returned before anything is written.
            if (dataDecoded == null)
                return numBytesDecoded;

            int srcIndex;
            srcIndex = 0;
            int destIndex;
            destIndex = 0;

            group = new byte[4];
            decoded = new byte[3];


            // Decodes every quantum except the last in full; the last one is handled separately so
            // padding bytes are not copied out.
            for (i = 0; i < (cbRemained / 4) - 1; i++)
            {
                System.Buffer.BlockCopy(dataToDecode, srcIndex, group, 0, 4);

                _decodeQuantum(group, decoded);
                srcIndex += 4;
                System.Buffer.BlockCopy(decoded, 0, dataDecoded, destIndex, 3); destIndex += 3;
            }

            //critical part
            group = new byte[4];
            System.Buffer.BlockCopy(dataToDecode, srcIndex, group, 0, 4);
            _decodeQuantum(group, decoded);
            // Copies only 3 - j bytes of the last quantum, so "QQ==" writes a single byte.
            for (i = 0; i < (3 - j); i++)
            {
                dataDecoded[i + destIndex] = decoded[i];
            }
            return numBytesDecoded;
        }

        public static int DecodeBase64(byte[] dataToDecode, ref byte[] dataDecoded)
        {
            return DecodeBase64(dataToDecode, 0, dataToDecode.Length, ref dataDecoded);
        }

        /// <summary>
        /// Packs four Base64 characters into a 24-bit value and splits it into three bytes.
        /// Example: "QUJD" gives 16, 20, 9, 3, which pack to 0x414243 and yield "ABC". A '=' adds
        /// 0.
        /// </summary>
        private static void _decodeQuantum(byte[] src, byte[] dest)
        {
            uint data;
            int i;

            data = 0;
            for (i = 0; i < 4; i++)
            {
                data <<= 6;
                if (src[i] >= 'A' && src[i] <= 'Z')
                    data += (uint)(src[i] - 'A');
                else if (src[i] >= 'a' && src[i] <= 'z')
                    data += (uint)(src[i] - 'a' + 26);
                else if (src[i] >= '0' && src[i] <= '9')
                    data += (uint)(src[i] - '0' + 52);
                else if (src[i] == '+')
                    data += 62;
                else if (src[i] == '/')
                    data += 63;
            }

            // The lowest byte is the third output byte; the shifts move the higher bytes down in
            // turn.
            dest[2] = (byte)(data & 0xff);
            data >>= 8;
            dest[1] = (byte)(data & 0xff);
            data >>= 8;
            dest[0] = (byte)(data & 0xff);
            data >>= 8;
        }
        #endregion //DecodeBase64

        #region BinaryToString
        /// <summary>
        /// Keeps letters, digits, '.', '-' and '_' and replaces every other character with four
        /// lowercase hex digits of its UTF-16 code.
        /// </summary>
        public static String EncodeHex(String src)
        {
            StringBuilder sb = new StringBuilder();
            int i, j;
            int len;

            len = src.Length;
            string cstr = ".-_ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            for (i = 0; i < len; i++)
            {
                char c = src[i];
                if (cstr.IndexOf(c) != -1)
                    sb.Append(c);
                else
                {

                    // Example: a space (0x20) becomes "0020", so "my pc" turns into "my0020pc".
                    j = System.Convert.ToInt32(c);
                    sb.Append(j.ToString("x4"));
                }
            }
            return sb.ToString();
        }
        #endregion //BinaryToString

        #region DecodeQuoted-printable
        /// <summary>
        /// Decodes quoted-printable bytes in the range, returning the decoded length; with a null
        /// dataDecoded it only counts, so callers can size the array first. A '=' at the very end,
        /// or followed by only one character, ends decoding.
        /// </summary>
        public static int DecodeQ(byte[] dataToDecode, int startIndex, int dataLen, ref byte[] dataDecoded)
        {
            int numBytesDecoded = 0;

            int nextBound = startIndex + dataLen;
            int i = startIndex;

            while (i < nextBound)
            {
                byte c = dataToDecode[i++];
                if (c == '=')
                {
                    if (i >= nextBound)
                        break;
                    c = dataToDecode[i++];
                    if (i >= nextBound)
                        break;
                    // "=" followed by CR or LF is a soft line break: the '=' and that byte are
                    // dropped, along with any LF bytes right after them.
                    if (c == 13 || c == 10)
                    {
                        while (i < nextBound && dataToDecode[i] == 10)
                        {
                            ++i;
                            if (i >= nextBound)
                                break;
                        }
                        // After a soft break, a leading ".." loses one dot, which undoes the dot
                        // doubling used for lines that start with '.'.
                        if (i + 3 < nextBound && dataToDecode[i] == '.' && dataToDecode[i + 1] == '.')
                            ++i;
                    }
                    else
                    {
                        byte c1 = _GetQ(c);
                        if (i >= nextBound)
                            break;
                        c = dataToDecode[i++];
                        if (i > nextBound)
                            break;
                        byte c2 = _GetQ(c);

                        // If either character after '=' is not a hex digit, the three bytes are
                        // kept as they are, e.g. "=ZZ" stays "=ZZ".
                        if (c1 == 255 || c2 == 255)
                        {
                            if (dataDecoded != null)
                            {
                                dataDecoded[numBytesDecoded++] = (byte)'=';
                                dataDecoded[numBytesDecoded++] = dataToDecode[i - 2];
                                dataDecoded[numBytesDecoded++] = dataToDecode[i - 1];
                            }
                            else numBytesDecoded += 3;
                            continue;
                        }

                        // The first hex digit is the high nibble: "=C3" gives 0xC << 4 | 0x3 =
                        // 0xC3.
                        c1 <<= 4;
                        if (dataDecoded != null)
                            dataDecoded[numBytesDecoded] = (byte)(c1 | c2);
                        ++numBytesDecoded;
                    }
                }
                else
                {
                    if (dataDecoded != null)
                        dataDecoded[numBytesDecoded] = c;
                    ++numBytesDecoded;
                }
            }

            return numBytesDecoded;
        }

        public static int DecodeQ(byte[] dataToDecode, ref byte[] dataDecoded)
        {
            return DecodeQ(dataToDecode, 0, dataToDecode.Length, ref dataDecoded);
        }

        /// <summary>
        /// Maps a hex digit in either case to 0 to 15; every other byte, '=' included, gives 255,
        /// which DecodeQ treats as an invalid escape.
        /// </summary>
        private static byte _GetQ(byte c)
        {
            if (c >= '0' && c <= '9')
                return (byte)(c - '0');
            if (c >= 'A' && c <= 'F')
                return (byte)(c - 'A' + 10);
            if (c >= 'a' && c <= 'f')
                return (byte)(c - 'a' + 10);
            if (c == '=')
                return 255;
            return 255;
        }
        #endregion //DecodeQuoted-printable

        #region BinaryToString
        /// <summary>
        /// Joins the bytes in pairs as big-endian UTF-16 code units, so {0x00, 0x41} gives "A"; an
        /// odd final byte becomes the high byte with a low byte of 0.
        /// </summary>
        public static String BinaryToString(byte[] dataToConvert)
        {
            StringBuilder sb = new StringBuilder();
            int i = 0;
            int len = dataToConvert.Length;
            while (i < len)
            {
                int uBufChar = dataToConvert[i];
                int uLowChar = 0;
                i++;
                if (i < len)
                {
                    uLowChar = dataToConvert[i];
                    i++;
                }

                uBufChar <<= 8;
                uBufChar += uLowChar;

                sb.Append(System.Convert.ToChar(uBufChar));
            }
            return sb.ToString();
        }
        #endregion //BinaryToString

        #region ReadFile
        /// <summary>
        /// Reads a whole resource as a string with the given encoding: names starting with "http"
        /// in any case are fetched through WebRequest, anything else is opened as a file.
        /// </summary>
        public static String ReadFile(String fileName, Encoding encoding)
        {
            String http = "http";

            // Only the first four characters are compared, so any name that starts with "http"
            // takes the web path.
            if (String.Compare(fileName, 0, http, 0, http.Length, true) == 0)		//http:// file
            {
                WebRequest httpreq = WebRequest.Create(fileName);
                WebResponse httpresp = httpreq.GetResponse();

                Stream stream = httpresp.GetResponseStream();

                StringBuilder sb = new StringBuilder();
                byte[] buff = new byte[512];
                int readLen = 0;

                // Each chunk of up to 512 bytes is decoded separately and appended.
                while ((readLen = stream.Read(buff, 0, buff.Length)) > 0)
                {
                    sb.Append(encoding.GetString(buff, 0, readLen));
                }
                stream.Close();
                httpresp.Close();

                return sb.ToString();
            }
            else
            {
                // The file is opened read-only with FileShare.Read, read into an array of its full
                // length and decoded in one call.
                FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
                byte[] buf;

                buf = new byte[fs.Length];
                fs.Read(buf, 0, (int)fs.Length);
                fs.Close();
                return encoding.GetString(buf, 0, buf.Length);
            }
        }
        #endregion //ReadFile

        #region GenMessageID
        /// <summary>
        /// Builds a Message-ID from the MD5 of seed and seedex written one after the other. The 32
        /// hex digits get seedex in hex at positions 24 to 26, then are reshaped by style and
        /// joined to computerName.
        /// </summary>
        public static string GenMessageID(string computerName, MailStyle style, long seed, int seedex)
        {
            string s, s1, s2;

            // Example: seed 12345 and seedex 7 give the hashed text "123457".
            s = String.Format("{0}{1}", seed, seedex);

            //compute the hash data

            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            byte[] hash = md5.ComputeHash(System.Text.Encoding.Default.GetBytes(s));
            md5.Clear();
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                byte b = hash[i];
                sb.Append(b.ToString("x2"));
            }

            // "x3" writes at least three hex digits, so seedex 7 gives "007" in place of
            // characters 24 to 26; values above 0xFFF give more digits and lengthen the string.
            s2 = seedex.ToString("x3");
            sb.Remove(24, 3);
            sb.Insert(24, s2);

            if (style == MailStyle.EASendMailStyle)
            {
                // Uses the full modified hash as the local part, e.g. <hash@computerName>.
                return string.Format("<{0}@{1}>", sb.ToString(), computerName);
            }
            else if (style == MailStyle.OutlookExpressStyle)
            {
                // Sets fixed characters at positions 0, 1, 12, 21, 22 and 23, then cuts the string
                // to 30 characters.
                sb[0] = '0'; sb[1] = '0';
                sb[12] = '$'; sb[21] = '$';
                sb[22] = '0'; sb[23] = '0';
                sb.Remove(30, sb.Length - 30);
                return string.Format("<{0}@{1}>", sb.ToString(), computerName);
            }
            else if (style == MailStyle.OutlookStyle)
            {
                int c;
                // Keeps 28 characters and maps digits '0' to '9' onto 'g' to 'p', so '3' becomes
                // 'j'; after ToUpper the ID has only letters and is joined to the host with '.'
                // instead of '@'.
                sb.Remove(28, sb.Length - 28);
                s1 = sb.ToString();
                sb.Remove(0, sb.Length);
                for (int i = 0; i < s1.Length; i++)
                {
                    c = s1[i];
                    if (c >= '0' && c <= '9')
                    {
                        c = 'g' + (c - '0');
                    }
                    sb.Append(System.Convert.ToChar(c));
                }
                return string.Format("<{0}.{1}>", sb.ToString().ToUpper(), computerName);
            }

            // Any other MailStyle value gives an empty string.
            return "";
        }

        /// <summary>
        /// Returns the local computer name in EncodeHex form and lowercase, or "unknown.local" when
        /// the call fails or the name length is 0 or at least 70.
        /// </summary>
        public static string GetHeloDomain()
        {
            uint cbComputerNameSize = 256;
            // The unmanaged buffer is allocated before the call and freed after the name is copied
            // out, whether or not the call succeeds.
            IntPtr hszComputerName = Marshal.AllocHGlobal((int)cbComputerNameSize + 1);
            bool bRet;
            bRet = GetComputerNameW(hszComputerName, ref cbComputerNameSize);
            string sTmp = "unknown.local";
            if (bRet && cbComputerNameSize > 0 && cbComputerNameSize < 70)
                sTmp = Marshal.PtrToStringAuto(hszComputerName);
            Marshal.FreeHGlobal(hszComputerName);
            // Characters outside letters, digits, '.', '-' and '_' become four hex digits, e.g.
            // "MY PC" gives "my0020pc" after lowercasing.
            sTmp = EncodeHex(sTmp);
            return sTmp.ToLower();
        }

        public static string GenContentID(string computerName, MailStyle style, int seed)
        {
            long n;
            uint v2;
            n = DateTime.Now.Ticks;
            v2 = (uint)n;
            string content_id = string.Format("{0}${1}@{2}", v2, seed.ToString("d10"), computerName);
            return content_id;
        }

        #endregion //GenMessageID

        #region BasePathToFullPath
        /// <summary>
        /// A name containing ':' is returned as it is; otherwise slashes and backslashes between
        /// the parts are trimmed and one separator is put back, '/' if the base path contains one
        /// and '\' otherwise. Example: "C:\mail\" with "\a.txt" gives "C:\mail\a.txt".
        /// </summary>
        public static string BasePathToFullPath(string fileName, string basePath)
        {
            if (fileName.IndexOf(":") != -1)
                return fileName;

            string d = "\\/";
            string sp = basePath.TrimEnd(d.ToCharArray());
            string sf = fileName.TrimStart(d.ToCharArray());
            if (sp.IndexOf('/') != -1)
                return string.Format("{0}/{1}", sp, sf);
            else
                return string.Format(@"{0}\{1}", sp, sf);
        }

        #endregion //BasePathToFullPath

        #region TransferEncodingToString
        /// <summary>
        /// Maps the enum to its Content-Transfer-Encoding token; values not listed fall back to
        /// "7bit".
        /// </summary>
        public static string TransferEncodingToString(TransferEncodingType encodingType)
        {
            string encoding = "7bit";
            switch (encodingType)
            {
                case TransferEncodingType.Encoding7bit:
                    encoding = "7bit";
                    break;
                case TransferEncodingType.EncodingBase64:
                    encoding = "base64";
                    break;

                case TransferEncodingType.EncodingQuotedPrintable:
                    encoding = "quoted-printable";
                    break;

                case TransferEncodingType.Encoding8bit:
                    encoding = "8bit";
                    break;
                default:
                    break;
            }
            return encoding;
        }
        #endregion //TransferEncodingToString

        #region EncodeFileName

        /// <summary>
        /// Reports whether a byte must be written as =XX. All three modes escape '=' and bytes
        /// above 126; binary mode also escapes control bytes except CR, LF and tab, header mode
        /// escapes every control byte, and any other mode lets only tab through.
        /// </summary>
        protected static bool NeedEncoding(byte ch, QuotedPrintableEncodingType encodingType)
        {
            if (encodingType == QuotedPrintableEncodingType.EncodingBinary)
            {
                return ch == '=' || ch > 126 || (ch < 32
                    && ch != 13
                    && ch != 10
                    && ch != 9
                    && ch != ' ');
            }
            else if (encodingType == QuotedPrintableEncodingType.EncodingHeader)
            {
                return ch == '=' || ch > 126 || ch < 32;
            }
            else
            {
                return ch == '=' || ch > 126 || (ch < 32 && ch != 9 && ch != ' ');
            }
        }

        /// <summary>
        /// Estimates an output size for quoted-printable data: 3 bytes for each byte that may be
        /// escaped ('.' included), 1 byte otherwise, plus breaker length + 1 for each line and 10
        /// bytes spare.
        /// </summary>
        protected static int CalEncodeQuotedPrintableBufferSize(byte[] dataToEncode, int numberToBreak, string breaker)
        {
            int linesz = 0;
            for (int i = 0; i < dataToEncode.Length; i++)
            {
                byte ch = dataToEncode[i];
                if (ch == '=' || ch > 126 || (ch < 32) || (ch == '.'))//should encode
                    linesz += 3;
                else
                    ++linesz;
            }

            // Example: 100 plain bytes, width 76, breaker "\r\n": 100 + (100/76 + 1) * 3 + 10 =
            // 116.
            linesz = linesz + (linesz / numberToBreak + 1) * (breaker.Length + 1) + 10;
            return linesz;
        }

        /// <summary>
        /// Returns the name as it is, or as an RFC 2047 encoded word "=?charset?B?...?=" or
        /// "=?charset?Q?...?=". In auto mode Base64 is chosen when NeedToEncode says so, and the
        /// name is left alone otherwise.
        /// </summary>
        public static string EncodeFileName(string fileName, string charset, HeaderEncodingType encodingType)
        {
            HeaderEncodingType type = encodingType;
            if (type == HeaderEncodingType.EncodingAuto)
                type = NeedToEncode(fileName) ? HeaderEncodingType.EncodingBase64 : HeaderEncodingType.EncodingNone;

            if (type == HeaderEncodingType.EncodingNone)
                return fileName;

            // Encoding.GetEncoding throws for a charset name it does not know, so only the
            // encoding paths can fail here.
            Encoding encoding = Encoding.GetEncoding(charset);

            byte[] data = encoding.GetBytes(fileName);
            string encodedFilename;

            if (type == HeaderEncodingType.EncodingBase64)
            {
                // The Base64 text is wrapped at WrapLineAt with CRLF plus tab inside the encoded
                // word.
                byte[] encodedData = EncodeBase64(data, WrapLineAt, CRLFTAB);
                encodedFilename = string.Format("=?{0}?B?{1}?=", charset, Encoding.ASCII.GetString(encodedData, 0, encodedData.Length));
            }
            else
            {
                string encodedData = EncodeQuotedPrintable(data, WrapLineAt, CRLFTAB, QuotedPrintableEncodingType.EncodingHeader);
                encodedFilename = string.Format("=?{0}?Q?{1}?=", charset, encodedData);
            }

            return encodedFilename;
        }

        /// <summary>
        /// True when the name has WrapLineAt characters or more, or when any of its
        /// Encoding.Default bytes is a control byte or above 126. Example: a 10-character ASCII
        /// name gives false.
        /// </summary>
        public static bool NeedToEncode(string fileName)
        {
            if (fileName.Length >= Utilites.WrapLineAt)
                return true;
            byte[] data = Encoding.Default.GetBytes(fileName);
            int i = 0;
            int len = data.Length;
            for (i = 0; i < len; i++)
            {
                byte ch = data[i];
                if (ch > 126 || ch < 32)
                    return true;
            }
            return false;
        }
        #endregion //EncodeFileName

        #region WrapText
        /// <summary>
        /// Wrap Text
        /// </summary>
        /// <param name="dataToWrap">Data to wrap</param>
        /// <param name="numberToBreak">Nubmer to wrap</param>
        /// <param name="breaker">Breaker,default is \r\n</param>
        /// <returns>The string wrapped</returns>
        public static string WrapText(byte[] dataToWrap, int numberToBreak, string breaker)
        {
            // Wraps the bytes into lines of about numberToBreak characters, breaking after the
            // last space or punctuation mark in each chunk and keeping line breaks that are
            // already there.
            StringBuilder dataEncoded = new StringBuilder();

            // A null input gives an empty string, and a null breaker means "\r\n".
            if (dataToWrap == null) return dataEncoded.ToString();

            string crlf = breaker == null ? "\r\n" : breaker;
            // Widths below 10 are raised to 10.
            if (numberToBreak < 10)
                numberToBreak = 10;

            char[] chars = { ' ', '-', ';', '.', ',', '?', '!' };
            Encoding default_encoding = Encoding.Default;
            int nwrite = 0;
            while (nwrite < dataToWrap.Length)
            {
                // A tail shorter than the width is appended as it is and ends the loop.
                if (dataToWrap.Length - nwrite < numberToBreak)
                {
                    dataEncoded.Append(default_encoding.GetString(dataToWrap, nwrite, dataToWrap.Length - nwrite));
                    break;
                }
                else
                {
                    int len = dataToWrap.Length - nwrite > numberToBreak
                        ? numberToBreak : dataToWrap.Length - nwrite;
                    string temp = default_encoding.GetString(dataToWrap, nwrite, len);
                    int index = -1;
                    // Everything up to and including each LF in the chunk is copied through and
                    // counted as written; if what is left is shorter than the width, nothing else
                    // is added and the next round starts a fresh chunk at the new position.
                    while ((index = temp.IndexOf("\n")) != -1)
                    {
                        dataEncoded.Append(temp.Substring(0, index + 1));
                        temp = temp.Substring(index + 1);
                        nwrite += index + 1;
                    }

                    if (temp.Length >= numberToBreak)
                    {
                        // If a CR or LF comes just after the chunk, it is emitted without an added
                        // breaker, since a line break follows anyway.
                        if (nwrite + temp.Length + 1 < dataToWrap.Length)
                        {
                            if (dataToWrap[nwrite + temp.Length + 1] == '\r'
                                || dataToWrap[nwrite + temp.Length + 1] == '\n')
                            {
                                dataEncoded.Append(temp);
                                nwrite += temp.Length;
                                continue;
                            }
                        }
                        // Breaks after the last space, '-', ';', '.', ',', '?' or '!', so "hello
                        // world again" can split after "world ".
                        index = temp.LastIndexOfAny(chars);
                        if (index != -1)
                        {
                            dataEncoded.Append(temp.Substring(0, index + 1));
                            dataEncoded.Append(crlf);
                            nwrite += index + 1;
                        }
                        else
                        {
                            // Without any such character the whole chunk is emitted followed by
                            // the breaker, cutting the word.
                            dataEncoded.Append(temp);
                            dataEncoded.Append(crlf);
                            nwrite += temp.Length;
                        }
                    }
                }
            }
            return dataEncoded.ToString();
        }

        /// <summary>
        /// Fold header
        /// </summary>
        /// <param name="dataToWrap">Data to wrap</param>
        /// <param name="numberToBreak">number</param>
        /// <param name="breaker">breaker</param>
        /// <returns>Fold Header string</returns>
        public static string WrapText(string dataToWrap, int numberToBreak, string breaker)
        {
            // Same wrapping as the byte overload, but works on the string's characters, so no
            // Encoding.Default conversion happens.
            StringBuilder dataEncoded = new StringBuilder();

            if (dataToWrap == null) return dataEncoded.ToString();

            string crlf = breaker == null ? "\r\n" : breaker;

            if (numberToBreak < 10)
                numberToBreak = 10;

            char[] chars = { ' ', '-', ';', '.', ',', '?', '!' };
            int nwrite = 0;
            while (nwrite < dataToWrap.Length)
            {
                if (dataToWrap.Length - nwrite < numberToBreak)
                {
                    dataEncoded.Append(dataToWrap.Substring(nwrite));
                    break;
                }
                else
                {
                    int len = dataToWrap.Length - nwrite > numberToBreak
                        ? numberToBreak : dataToWrap.Length - nwrite;
                    string temp = dataToWrap.Substring(nwrite, len);
                    int index = -1;
                    while ((index = temp.IndexOf('\n')) != -1)
                    {
                        dataEncoded.Append(temp.Substring(0, index + 1));
                        temp = temp.Substring(index + 1);
                        nwrite += index + 1;
                    }

                    if (temp.Length >= numberToBreak)
                    {
                        if (nwrite + temp.Length + 1 < dataToWrap.Length)
                        {
                            if (dataToWrap[nwrite + temp.Length + 1] == '\r'
                                || dataToWrap[nwrite + temp.Length + 1] == '\n')
                            {
                                dataEncoded.Append(temp);
                                nwrite += temp.Length;
                                continue;
                            }
                        }
                        index = temp.LastIndexOfAny(chars);
                        if (index != -1)
                        {
                            dataEncoded.Append(temp.Substring(0, index + 1));
                            dataEncoded.Append(crlf);
                            nwrite += index + 1;
                        }
                        else
                        {
                            dataEncoded.Append(temp);
                            dataEncoded.Append(crlf);
                            nwrite += temp.Length;
                        }
                    }
                }
            }
            return dataEncoded.ToString();
        }
        #endregion //WrapText

        #region FullNameToName
        /// <summary>
        /// Returns the part after the last '\' or '/', trimmed; "C:\dir\a.txt" gives "a.txt" and a
        /// name with no separator is only trimmed.
        /// </summary>
        public static String FullNameToName(string fullName)
        {
            string name = "";
            char[] separators = { '\\', '/' };

            int lastIndex = fullName.LastIndexOfAny(separators);
            if (lastIndex == -1)
            {
                name = fullName.Trim();
            }
            else
            {
                name = fullName.Substring(lastIndex + 1).Trim();
            }
            return name;
        }
        #endregion //FullNameToName

        #region WriteIntPtr
        /// <summary>
        /// Writes data one byte at a time at ptr + offset + i; the caller must make sure the
        /// unmanaged block has room for data.Length bytes from offset.
        /// </summary>
        public static void WriteIntPtr(IntPtr ptr, int offset, byte[] data)
        {
            int i;
            int len = data.Length;


            for (i = 0; i < len; i++)
            {
                Marshal.WriteByte(ptr, (offset + i), data[i]);
            }
        }
        #endregion //WriteIntPtr

        #region EncodeBase64

        /// <summary>
        /// Two-pass wrapper: the first call with a null array only sets bytes, the second fills an
        /// array of exactly that size.
        /// </summary>
        public static byte[] EncodeBase64(byte[] dataToEncode, int numberToBreak, string breaker)
        {
            byte[] dataEncoded = null;
            int bytes = 0;
            EncodeBase64(dataToEncode, numberToBreak, breaker, ref dataEncoded, ref bytes);
            dataEncoded = new byte[bytes];
            EncodeBase64(dataToEncode, numberToBreak, breaker, ref dataEncoded, ref bytes);
            return dataEncoded;
        }


        /// <summary>
        /// encode data to base64
        /// </summary>
        /// <param name="data_to_encode">Data to encode</param>
        /// <param name="line_break">Line wrap number</param>
        /// <param name="sz_break">line break string</param>
        /// <param name="data_encoded">Data encoded</param>
        /// <param name="encoded_bytes">Return so many bytes when it is encoded</param>
        /// <returns>If data_encoded is not null and encode was success encoded_bytes equals zero</returns>
        protected internal static int EncodeBase64(byte[] dataToEncode, int numberToBreak, string breaker
            , ref byte[] dataEncoded, ref int cbEncoded)
        {
            // Encodes 3 bytes into 4 characters, adding the breaker whenever the running line
            // count reaches numberToBreak; with a null dataEncoded only the length is counted. The
            // return value and cbEncoded are always equal.
            int i;
            int dataEncodedLen;
            int szbreak;
            int remained_bytes;
            byte[] group, break_bytes;


            // Null or empty input gives a length of 0.
            if (dataToEncode == null || dataToEncode.Length == 0)
            {
                cbEncoded = 0;
                return cbEncoded;
            }

            string sz_break = (breaker == null) ? "\r\n" : breaker;

            break_bytes = Encoding.Default.GetBytes(sz_break);

            // Widths below 12 are raised to 12; the remainder mod 4 is then added, so the usual 76
            // stays 76.
            if (numberToBreak < 12)
                numberToBreak = 12;

            i = numberToBreak % 4;
            if (i != 0)
            {
                numberToBreak += i;
            }

            szbreak = 0;
            remained_bytes = dataToEncode.Length;
            group = new byte[3];

            dataEncodedLen = 0;
            i = 0;

            // The strict test leaves the last 1 to 3 bytes for the block below, even when the
            // length is a multiple of 3. Example: 6 bytes encode one group here and the second
            // below.
            while ((i + 3) < remained_bytes)
            {
                if (dataEncoded != null)
                {
                    System.Buffer.BlockCopy(dataToEncode, i, group, 0, 3);
                    _encodeQuantum(group, 3, dataEncoded, dataEncodedLen);
                }
                i += 3;
                dataEncodedLen += 4;
                szbreak += 4;
                // A breaker is added after every group that reaches the width, including the last,
                // so output can end with a breaker.
                if (szbreak >= numberToBreak)
                {
                    if (dataEncoded != null)
                    {
                        System.Buffer.BlockCopy(break_bytes, 0, dataEncoded, dataEncodedLen, break_bytes.Length);
                    }
                    dataEncodedLen += break_bytes.Length;
                    szbreak = 0;
                }
            }

            // The final partial group is copied into a zeroed 3-byte array so the missing bytes
            // count as 0 before '=' padding is applied.
            if (remained_bytes > i)
            {
                if (dataEncoded != null)
                {
                    group = new byte[3];
                    System.Buffer.BlockCopy(dataToEncode, i, group, 0, remained_bytes - i);
                    _encodeQuantum(group, remained_bytes - i, dataEncoded, dataEncodedLen);
                }

                dataEncodedLen += 4;
                szbreak += 4;
                if (szbreak >= numberToBreak)
                {
                    if (dataEncoded != null)
                    {
                        System.Buffer.BlockCopy(break_bytes, 0, dataEncoded, dataEncodedLen, break_bytes.Length);
                    }
                    dataEncodedLen += break_bytes.Length;
                    szbreak = 0;
                }
            }

            cbEncoded = dataEncodedLen;
            return cbEncoded;
        }

        /// <summary>
        /// Writes four Base64 characters at offset from three bytes, of which only len are real.
        /// Positions past len + 1 get '='. Example: one byte 0x41 with len 1 gives "QQ==".
        /// </summary>
        protected static void _encodeQuantum(byte[] dataToEncode, int len, byte[] dataEncoded, int offset)
        {
            uint data;
            int i;

            data = (uint)((dataToEncode[0] << 16) +
                (dataToEncode[1] << 8) + dataToEncode[2]);

            for (i = 3; i >= 0; i--)
            {
                // The value is still shifted for padded positions, so each real position takes the
                // right 6 bits.
                if ((i - len) > 0)
                    dataEncoded[offset + i] = System.Convert.ToByte('=');
                else
                    dataEncoded[offset + i] = encodeChars[data & 0x3F];
                data >>= 6;
            }
        }

        #endregion //EncodeBase64

        #region GetContentTypebyFileName
        /// <summary>
        /// Looks up the extension, dot included, under HKEY_CLASSES_ROOT and reads its "Content
        /// Type" value; names without a '.' get "application/octet-stream".
        /// </summary>
        public static string GetContentTypebyFileName(string fileName)
        {
            string ctype = "application/octet-stream";

            string extNam = "";
            int i = fileName.LastIndexOf('.');
            if (i == -1)
            {
                return ctype;
            }

            try
            {
                extNam = fileName.Substring(i);
                // A missing key gives null, and the call on it below throws; the catch then leaves
                // ctype at its default.
                RegistryKey hkcrKey = Registry.ClassesRoot.OpenSubKey(extNam);

                ctype = hkcrKey.GetValue("Content Type") as string;

                if (ctype == null)
                {
                    ctype = @"application/octet-stream";
                }
            }
            catch (Exception) { }

            // An empty registry value also falls back to "application/octet-stream".
            if (ctype.Length == 0)
                ctype = "application/octet-stream";

            return ctype;
        }
        #endregion //GetContentTypebyFileName

        #region Read source file and encode it to "quoted-printable"

        //Encode buff data to dest if it is needed encoded it 
        private static bool _encodeQBuf(ref StdString buf, int numberToBreak, ref int n, bool bCheckCount76)
        {
            char ch;
            string sztmp;

            // Helper for EncodeQuotedPrintable: decides whether buf fits as one output line, sets
            // n to the source characters it uses and returns true. Otherwise it drops one or two
            // trailing characters and returns false so the caller tries again. An empty buf gives
            // n = 0 and true.
            if (buf.size() == 0)
            {
                n = 0;
                return true;
            }

            // The last character decides the case: trailing whitespace or '.', a '=' that starts
            // an escape, or anything else.
            ch = buf.getChar(buf.size() - 1);
            switch (ch)
            {
                case ' ':
                case '.':
                case '\t':
                    // Before a hard line break (bCheckCount76 false), a trailing space, tab or dot
                    // must be escaped; it fits if the line is at most numberToBreak - 2 long.
                    // Example: "abc " becomes "abc=20" with n = 4.
                    if (bCheckCount76 == false)
                    {
                        if (buf.size() <= (numberToBreak - 2))
                        {
                            byte c1 = Convert.ToByte(ch);
                            sztmp = string.Format("={0}", c1.ToString("X2"));
                            n = buf.size();
                            buf = buf.substr(0, buf.size() - 1);
                            buf.append(sztmp);
                            return true;
                        }
                        else
                        {
                            buf = buf.substr(0, buf.size() - 1);
                            return false;
                        }
                    }
                    else
                    {
                        // Before a soft break the line may be at most numberToBreak - 1 long,
                        // leaving room for the '=' the caller adds.
                        if (buf.size() <= (numberToBreak - 1))
                        {
                            n = buf.size();
                            return true;
                        }
                        else
                        {
                            buf = buf.substr(0, buf.size() - 1);
                            return false;
                        }
                    }
                // A trailing '=' would split an escape across lines, so it is dropped and the
                // caller retries with the shorter text.
                case '=':
                    {
                        buf = buf.substr(0, buf.size() - 1);
                        return false;
                    }
                default:
                    {
                        // A '=' in the second-to-last place means a cut escape too; both
                        // characters are dropped.
                        if (buf.size() > 1)
                        {
                            ch = buf.getChar(buf.size() - 2);
                            if (ch == '=')
                            {
                                buf = buf.substr(0, buf.size() - 2);
                                return false;
                            }
                        }
                        // In soft-break mode a line longer than numberToBreak - 1 loses its last
                        // character and is retried.
                        if (bCheckCount76 == true)
                        {
                            if (buf.size() <= (numberToBreak - 1))
                            {
                                n = buf.size();
                                return true;
                            }
                            else
                            {
                                buf = buf.substr(0, buf.size() - 1);
                                return false;
                            }
                        }
                        n = buf.size();
                        return true;
                    }
            }
        }

        #endregion //Read source file and encode it to "quoted-printable"
        #region ParseSubItem
        /// <summary>
        /// To parse sub item,example:multipart/mixed, boundary="----=_NextPart_000_0016_01C6AEFA.12F01330"
        ///                                                   |                                   |
        ///                                                 pszSrc                             pszSrc
        /// </summary>
        /// <param name="pszSrc">Source</param>
        /// <param name="headerValue">Value</param>
        /// <returns>If it failed return false</returns>
        public static bool ParseSubItem(BufferPtr pszSrc, ref string headerValue)
        {
            // Returns the main value of a header, the text up to the first ';', trimmed of spaces,
            // tabs, CR, LF and ';'. Example: "multipart/mixed; boundary=x" gives
            // "multipart/mixed". Only a null source returns false.
            headerValue = "";
            if (pszSrc.IsNull())
                return false;

            BufferPtr b;
            b = pszSrc.IndexOf((byte)';');

            if (b == null)
                headerValue = pszSrc.ToString();
            else
                headerValue = pszSrc.ToString(b - pszSrc);

            headerValue = headerValue.Trim(" \r\n\t;".ToCharArray());
            return true;
        }
        /// <summary>
        /// To parse sub item,example:multipart/mixed; boundary="----=_NextPart_000_0016_01C6AEFA.12F01330"
        /// </summary>
        /// <param name="pszSrc">Source</param>
        /// <param name="headerKey">Key</param>
        /// <param name="headerValue">If it failed return string with 0 length</param>
        /// <returns>If it failed return false</returns>
        public static bool ParseSubItem(BufferPtr pszSrc, string headerKey, ref string headerValue)
        {
            // Finds the parameter headerKey after the first ';' and returns its value. A quoted
            // value runs to the next '"' and an unquoted one to the next ';'. The main value
            // before the first ';' is never searched, and an empty key or source returns false.
            headerValue = "";
            if (pszSrc.IsNull() || headerKey.Length == 0)
                return false;

            BufferPtr b = pszSrc.Copy();

            if (b.Length == 0) return false;

            if ((b = b.IndexOf((byte)';')) == null)
                return false;

            while (true)
            {
                while ((b.V == ';' || b.V == ' ' || b.V == '\t' || b.V == '\r' || b.V == '\n')) b++;

                if (b.Eof)
                {
                    return false; //not found
                }

                // strnicmp is checked over the key's length only; after that prefix the name must
                // be followed by optional whitespace and '=', so a name such as "boundaryX" is
                // passed over.
                if (BufferPtr.strnicmp(b, headerKey, headerKey.Length) == 0)
                {
                    b += headerKey.Length;

                    while (b.V == ' ' || b.V == '\t' || b.V == '\r' || b.V == '\n') b++;

                    if (b.Eof)
                        break;

                    if (b.V == '=')
                    {
                        b++;
                        while (b.V == ' ' || b.V == '\t' || b.V == '\r' || b.V == '\n') b++;

                        // A key followed by '=' and nothing else counts as found, with an empty
                        // value.
                        if (b.Eof)
                            return true; //found

                        byte endFgr = (byte)';';

                        // A leading quote is skipped and the closing quote becomes the end marker,
                        // so a ';' inside the quotes stays in the value.
                        if (b.V == '\"')
                        {
                            b++;
                            endFgr = (byte)'\"';
                        }

                        BufferPtr e = b.IndexOf(endFgr);
                        if (e == null)
                            headerValue = b.ToString();
                        else
                            headerValue = b.ToString(e - b);

                        headerValue = headerValue.Trim(" \r\n\t;\"".ToCharArray());

                        return true;
                    }
                }

                // Goes on to the next ';'; when there is none the search ends with false.
                if ((b = b.IndexOf((byte)';')) == null)
                    break;
            }

            return false;
        }
        #endregion //ParseSubItem

        #region ParseItem
        /// <summary>
        /// Parse message header
        /// </summary>
        /// <param name="pszSrc">Source</param>
        /// <param name="headerKey">header</param>
        /// <param name="headerValue">Value</param>
        /// <param name="start">find header location</param>
        /// <param name="end">after headerValue location</param>
        /// <returns>true if found, or return false.</returns>
        public static bool ParseItem(BufferPtr pszSrc, string headerKey, ref string headerValue, ref int start, ref int end)
        {

            // Finds the header field headerKey in a header block and returns its unfolded value.
            // start is set to the index of the field name, and end to the offset from pszSrc past
            // the untrimmed value. The name must be followed directly by ':'.
            BufferPtr p;
            p = pszSrc.Copy();
            bool bret = true;

            headerValue = "";
            if (headerKey.Length == 0)
                return false;
            if (p.IsNull())
                return false;



            while (true)
            {
                // The first round tests the very start of the buffer; later rounds move on through
                // IndexOfEndCRLF.
                if (bret)
                {
                    bret = false;
                }
                else
                {
                    if (p.Eof)
                        return false;

                    p = p.IndexOfEndCRLF();

                    if (p == null)
                        return false;

                    // Lines that start with a space or tab are continuations of the previous field
                    // and are never tested as field names.
                    if (p.V == ' ')
                        continue;
                    if (p.V == '\t')
                        continue;
                    // An empty line ends the header block, so a field after it is not found.
                    if (p.V == '\r' || p.V == '\n')
                        return false;
                }

                // strnicmp is checked over the key's length; start is set before the ':' check, so
                // a rejected match can leave start changed even when the search later fails.
                if (BufferPtr.strnicmp(p, headerKey, headerKey.Length) == 0)
                {
                    start = p.Index;
                    p += headerKey.Length;
                    if (p.V == ':')
                        break;
                }
            }

            p++;
            BufferPtr pp;
            pp = p.Copy();
            bool found = false;
            while (true)
            {
                BufferPtr pEnd;
                // Follows continuation lines: the value ends where a line does not start with a
                // space or tab; without such a line the value runs to the end of the buffer.
                pEnd = pp.IndexOfEndCRLF();

                if (pEnd == null)
                    break;

                if (pEnd.V != ' ' && pEnd.V != '\t')
                {
                    headerValue = p.ToString(pEnd - p);
                    found = true;
                    break;
                }
                else
                    pp = pEnd.Copy();
            }

            if (!found)
                headerValue = p.ToString();

            // end is computed from the untrimmed value, so it points past any trailing CRLF
            // included in it, and the trim that follows does not change it.
            end = p - pszSrc + headerValue.Length;
            headerValue = headerValue.Trim("\r\n \t".ToCharArray());

            return true;
        }
        #endregion //ParseItem

        #region EncodeQuotedPrintable
        /// <summary>
        /// Encodes bytes as quoted-printable lines no longer than numberToBreak. First every byte
        /// that needs it becomes =XX while CR and LF stay literal. Then the text is cut into lines
        /// with soft breaks ("=" plus breaker) or hard breaks at existing CRs. Empty input gives
        /// ""; other output ends with the breaker.
        /// </summary>
        public static string EncodeQuotedPrintable(byte[] dataToEncode, int numberToBreak, string breaker
                , QuotedPrintableEncodingType encodingType)
        {
            if (dataToEncode.Length == 0) return "";

            string crlf = (breaker == null) ? "\r\n" : breaker;
            if (numberToBreak < 10)
                numberToBreak = 10;

            int len;
            int j;

            len = dataToEncode.Length;

            StdString tmpString;

            tmpString = new StdString();

            // Reserves three characters per byte, the most that escaping can need.
            tmpString.reserve(len * 3);

            for (j = 0; j < len; j++)
            {
                string sztmp = "";
                byte ch = dataToEncode[j];

                // Escapes '=', bytes above 126 and control bytes other than CR, LF and tab.
                // Example: 0xE9 becomes "=E9" and '=' becomes "=3D".
                if (ch == '=' || ch > 126
                    || (ch < 32 && ch != 13 && ch != 10 && ch != 9 && ch != ' '))
                {
                    sztmp = string.Format("={0}", ch.ToString("X2"));
                    tmpString.append(sztmp);
                }
                else
                {
                    // A CR or LF followed by '.' keeps the break and writes the dot as "=2E", so
                    // no line starts with a bare '.'; this applies only away from the first and
                    // last byte.
                    if (ch == 13 || ch == 10)
                    {
                        if (j > 0 && j < len - 1)
                        {
                            if (dataToEncode[j + 1] == '.')
                            {
                                tmpString.append((dataToEncode[j]));
                                j++;
                                sztmp = string.Format("={0}", dataToEncode[j].ToString("X2"));
                                tmpString.append(sztmp);
                                continue;
                            }
                            else
                            {
                                tmpString.append((dataToEncode[j]));
                                continue;
                            }
                        }
                    }
                    tmpString.append((dataToEncode[j]));
                }
            }

            StdString wrbuf, dataEncodedBuf;
            wrbuf = new StdString();
            dataEncodedBuf = new StdString();
            wrbuf.reserve(numberToBreak + crlf.Length + 1);

            int nwrite = tmpString.size();
            int i = 0;
            int oldsize = nwrite;
            int lenbreak = crlf.Length;
            while (nwrite > 0)
            {
                wrbuf.erase();

                oldsize = tmpString.size() - i;
                // j is the width of the next window: the line width plus the breaker, or whatever
                // text is left if that is less.
                j = (nwrite) < (numberToBreak + lenbreak) ? (nwrite) : (numberToBreak + lenbreak);

                // A line that begins with '.' has it replaced by "=2E" in the buffer, and the
                // window is built again in the next round.
                if (tmpString.getByte(i) == '.')
                {
                    tmpString.erase(i, 1);
                    tmpString.insert(i, "=2E");
                    nwrite += 2;
                }
                else
                {
                    wrbuf.append(tmpString.substring(i, j));

                    // When the rest is shorter than a full window it is appended unchanged and the
                    // breaker ends the output.
                    if (wrbuf.size() < (numberToBreak + lenbreak))
                    {
                        dataEncodedBuf.append(tmpString.substring(i));
                        wrbuf.erase();
                    }

                    if (wrbuf.size() == 0)			//End
                    {
                        dataEncodedBuf.append(crlf);
                        break;
                    }

                    bool bret = true;
                    do
                    {
                        // With no CR in the window the line must be cut by a soft break: first at
                        // the line width, then after the last space, otherwise wherever
                        // _encodeQBuf finds room for the trailing '='.
                        int pos = wrbuf.find('\r');

                        if (pos == -1)
                        {
                            if (wrbuf.size() == (numberToBreak + lenbreak))		//data's length >= 76 
                                wrbuf = wrbuf.substr(0, wrbuf.size() - lenbreak);
                            pos = wrbuf.rfind(' ');

                            if (pos == -1)
                            {
                                if (!_encodeQBuf(ref wrbuf, numberToBreak, ref j, true))
                                {
                                    continue;
                                }
                                else
                                {
                                    dataEncodedBuf.append(wrbuf.substring(0));
                                    dataEncodedBuf.append("=");
                                    dataEncodedBuf.append(crlf);
                                    nwrite -= j;
                                    i += j;
                                    break;
                                }
                            }
                            else
                            {
                                // Keeps text up to and including the last space; if that is still
                                // numberToBreak or longer, one character is dropped and the do
                                // loop tries again.
                                wrbuf = wrbuf.substr(0, pos + 1);
                                if (wrbuf.size() >= numberToBreak)
                                {
                                    wrbuf = wrbuf.substr(0, wrbuf.size() - 1);
                                    continue;
                                }
                                else
                                {
                                    dataEncodedBuf.append(wrbuf.substring(0));
                                    dataEncodedBuf.append("=");
                                    dataEncodedBuf.append(crlf);
                                    nwrite -= wrbuf.size();
                                    i += wrbuf.size();
                                    break;
                                }
                            }
                        }

                        // A CR at the start of the window gives an empty line: only the breaker is
                        // output and crlf.Length input characters are skipped.
                        if (pos == 0)
                        {
                            dataEncodedBuf.append(crlf);
                            nwrite -= crlf.Length;
                            i += crlf.Length;
                            break;
                        }

                        // Text before the CR ends with a hard break; _encodeQBuf escapes trailing
                        // whitespace, and the window moves past both the text and the CR/LF pair.
                        wrbuf = wrbuf.substr(0, pos);
                        if (!_encodeQBuf(ref wrbuf, numberToBreak, ref j, false))
                        {
                            continue;
                        }
                        dataEncodedBuf.append(wrbuf.substring(0));
                        dataEncodedBuf.append(crlf);
                        nwrite = nwrite - j - crlf.Length;
                        i += (j + crlf.Length);
                        break;
                    } while (bret);
                }
            }
            wrbuf.erase();
            tmpString.erase();

            return dataEncodedBuf.substring(0);
        }
        #endregion

        #region QueryDefaultCharset
        /// <summary>
        /// Returns the header name of Encoding.Default, the charset of the machine's default code
        /// page.
        /// </summary>
        public static string QueryDefaultCharset()
        {
            return Encoding.Default.HeaderName;
        }
        #endregion //QueryDefaultCharset

        #region Charset <--> codepage
        /// <summary>
        /// Linear, case-insensitive search of CharsetCodePage; the first matching row wins and
        /// unknown names give 65001. Example: "GB2312" gives 936.
        /// </summary>
        public static int CharsetToCodePage(string charset)
        {
            int codePage = 65001;
            int index = 0;
            int len = CharsetCodePage.GetLength(0);

            for (index = 0; index < len; index++)
            {
                if (String.Compare(charset, CharsetCodePage[index, 0], true) == 0)
                {
                    codePage = Int32.Parse(CharsetCodePage[index, 1]);
                    break;
                }
            }
            return codePage;
        }

        /// <summary>
        /// Returns the name of the first row with the code page, so 949 gives "ks_c_5601" and not
        /// "ks_c_5601-1987"; unknown code pages give "utf-8".
        /// </summary>
        public static string CodePageToCharset(int codePage)
        {
            string charset;
            int index = 0;
            int len = CharsetCodePage.GetLength(0);

            charset = "utf-8";
            for (index = 0; index < len; index++)
            {
                if (codePage == Int32.Parse(CharsetCodePage[index, 1]))
                {
                    charset = CharsetCodePage[index, 0];
                    break;
                }
            }

            return charset;
        }
        #endregion Charset <--> codepage

        #region Protected member
        /// <summary>
        /// Rows of charset name and code page as decimal text, parsed with Int32.Parse at each
        /// lookup. Some names and code pages appear in more than one row, and lookups always use
        /// the first match.
        /// </summary>
        protected static string[,] CharsetCodePage =
                {
                    {"DIN_66003","20106"},{"NS_4551-1","20108"},{"SEN_850200_B","20107"},
                    {"_autodetect","50932"},{"_autodetect_kr","50949"},{"big5","950"},
                    {"csISO2022JP","50221"},{"euc-kr","51949"},{"gb2312","936"},
                    {"hz-gb-2312","52936"},{"ibm852","852"},{"ibm866","866"},
                    {"irv","20105"},{"iso-2022-jp","50222"},{"iso-2022-jp","50220"},
                    {"iso-2022-kr","50225"},{"euc-kr","51949"},{"iso-8859-1","28591"},
                    {"iso-8859-2","28592"},{"iso-8859-3","28593"},{"iso-8859-4","28594"},
                    {"iso-8859-5","28595"},{"iso-8859-6","28596"},{"iso-8859-7","28597"},
                    {"iso-8859-8","28598"},{"iso-8859-9","28599"},{"iso-8859-15","28605"},
                    {"koi8-r","20866"},{"ks_c_5601","949"},{"ks_c_5601-1987","949"},
                    {"shift-jis","932"},{"unicode","1200"},{"unicodeFEFF","1201"},
                    {"utf-7","65000"},{"utf-8","65001"},{"windows-1250","1250"},
                    {"windows-1251","1251"},{"windows-1252","1252"},{"windows-1253","1253"},
                    {"windows-1254","1254"},{"windows-1255","1255"},{"windows-1256","1256"},
                    {"windows-1257","1257"},{"windows-1258","1258"},{"windows-874","874"},
                    {"GB18030","54936"},{"hz-gb-2312","52936"},
                    {"x-euc","51932"},
                };

        #endregion //Protected member
    }
}
