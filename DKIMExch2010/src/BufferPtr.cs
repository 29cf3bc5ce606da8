/*
 * A cursor over a byte array, used like a C char pointer to scan raw message bytes: it pairs one
 * shared buffer with a position, reads the byte under the cursor, and finds line breaks and blank
 * lines. Copy and Offset make new cursors on the same array, while ++, -- and + move the cursor
 * they are given, so a caller that wants to keep its place must Copy first. Reads at exactly the
 * end yield 0 instead of throwing, which the search and compare routines rely on to stop. Strings
 * enter and leave through Encoding.Default.
 */
using System;
using System.Text;

namespace EvveLix
{
	// 字符串操作类
	class BufferPtr
	{
		/// <summary>
		/// The array is not copied anywhere in this class: cursors made by Copy, Offset or a search
		/// share it, so SetByte through one is seen by all of them and by whoever passed the byte[]
		/// in.
		/// </summary>
		private byte[] m_buffer;
		/// <summary>
		/// Position of the cursor; nothing keeps it within 0..m_buffer.Length, and the readers
		/// return 0 only when it equals the length exactly.
		/// </summary>
		private int m_index;

		// 构造函数
		public BufferPtr()
		{
		}

		// 
		// 取得缓冲区
		//
		public byte[] Buffer
		{
			get
			{
				return m_buffer;
			}
		}

		public string StrValue
		{
			get
			{
				return this.ToString();
			}
		}

		//
		// 隐式代转换
		//
		public static implicit operator BufferPtr(byte[] buffer)
		{
			BufferPtr p = new BufferPtr();

			// Keeps the caller's array itself, starting at position 0.
			p.m_buffer = buffer;

			return p;
		}

		public static implicit operator BufferPtr(string buffer)
		{
			BufferPtr p = new BufferPtr();

			// Bytes come from Encoding.Default, the same encoding ToString uses to turn them back
			// into text.
			p.m_buffer = Encoding.Default.GetBytes(buffer);

			return p;
		}

		//
		// 判定是否结束
		//
		// 返回值：
		//		if( m_index >= Length() ) return true;
		//		可以以此用来判断流是否已经结束
		//
		public bool Eof
		{
			get
			{
				return m_index >= m_buffer.Length;
			}
		}

		//
		// 判定是否结束
		//
		// 返回值：
		//		if( m_index < Length() ) return true;
		//		可以以此用来判断流是否还存在
		//
		public bool NotEof
		{
			get
			{
				return m_index < m_buffer.Length;
			}
		}

		//
		// 取得当前索引值
		//
		public int Index
		{
			get
			{
				return m_index;
			}
		}

		//
		// 取得当前字节值
		//
		// 返回值：
		//		当前指向的字节值；如果已经结束，则返回值为 0;
		//
		public byte V
		{
			get
			{
				// 如果当前指针为结束指针，则返回0
				if (m_index == m_buffer.Length) return 0;

				return m_buffer[m_index];
			}
		}

		//
		// 设定curByte
		//
		protected internal void SetByte(byte v)
		{
			m_buffer[m_index] = v;
		}

		//
		// 取得当前字节小写值
		//
		// 返回值：
		//		当前指向的字节小写值；如果已经结束，则返回值为 0;
		//
		public byte IV
		{
			get
			{
				// 如果当前指针为结束指针，则返回0
				if (m_index == m_buffer.Length) return 0;

				// 取得当前字符
				byte byValue = m_buffer[m_index];

				// Folds only ASCII A–Z (0x41–0x5A) by adding 0x20, so 'Q' (0x51) becomes 'q'
				// (0x71); every other byte, including non-ASCII, passes through unchanged.
				if (byValue >= 0x41 && byValue <= 0x5a) byValue += 0x20;

				return byValue;
			}
		}

		//
		// 判定非空
		//
		public bool IsNull()
		{
			return m_buffer == null;
		}

		/// <summary>
		/// The relational operators compare array references, so two cursors over equal but
		/// separate arrays throw ArgumentException rather than compare.
		/// </summary>
		public static bool operator >(BufferPtr p1, BufferPtr p2)
		{
			// 比较是否位于同一字符串上
			if (!p1.m_buffer.Equals(p2.m_buffer)) throw new ArgumentException();

			return p1.m_index > p2.m_index;
		}

		public static bool operator >=(BufferPtr p1, BufferPtr p2)
		{
			// 比较是否位于同一字符串上
			if (!p1.m_buffer.Equals(p2.m_buffer)) throw new ArgumentException();

			return p1.m_index >= p2.m_index;
		}


		public static bool operator <(BufferPtr p1, BufferPtr p2)
		{
			// 比较是否位于同一字符串上
			if (!p1.m_buffer.Equals(p2.m_buffer)) throw new ArgumentException();

			return p1.m_index < p2.m_index;
		}

		public static bool operator <=(BufferPtr p1, BufferPtr p2)
		{
			// 比较是否位于同一字符串上
			if (!p1.m_buffer.Equals(p2.m_buffer)) throw new ArgumentException();

			return p1.m_index <= p2.m_index;
		}

		//
		// 取得当前字节值(同 operator*)
		//
		// 返回值：
		//		当前指向的字节值；如果已经结束，则返回值为 0;
		//
		public byte GetByte()
		{
			// 如果当前指针为结束指针，则返回0
			if (m_index == m_buffer.Length) return 0;

			return m_buffer[m_index];
		}

		//
		// 取得當前指針偏移指定位置的字节值(同 operator*)
		//
		// 返回值：
		//		當前指針偏移指定位置的字节值；如果已经结束，则返回值为 0;
		//
		public byte GetByte(int offset)
		{
			// 如果當前指針偏移指定位置為結束指針，則返回0
			if (m_index + offset == m_buffer.Length) return 0;

			// The offset may be negative to look behind the cursor; only an index equal to the
			// length yields 0.
			return m_buffer[m_index + offset];
		}

		// 前增量
		public static BufferPtr operator ++(BufferPtr ptr)
		{
			// Moves this same instance and returns it, so after q = p; q++ the cursor p has moved
			// too; use Copy for an independent cursor.
			ptr.m_index++;
			return ptr;
		}

		// 前进指定字节
		public static BufferPtr operator +(BufferPtr ptr, int offset)
		{

			// Like ++, p + 3 shifts p itself by 3 rather than producing a new cursor; Offset is
			// the form that leaves p alone.
			ptr.m_index += offset;
			return ptr;
		}

		// 前减量
		public static BufferPtr operator --(BufferPtr ptr)
		{
			ptr.m_index--;
			return ptr;
		}

		// 求两个同一字符串外缓冲区之差
		public static int operator -(BufferPtr p1, BufferPtr p2)
		{
			// Plain index difference, e.g. cursors at 7 and 2 give 5; unlike the relational
			// operators it does not check that both share one array.
			return p1.m_index - p2.m_index;
		}


		// 取得偏移指定字节的新指针
		public BufferPtr Offset(int offset)
		{
			BufferPtr ptr = new BufferPtr();

			ptr.m_buffer = m_buffer;
			ptr.m_index = m_index + offset;
			return ptr;
		}

		// 复制当前字符串外缓冲区
		public BufferPtr Copy()
		{
			BufferPtr ptr = new BufferPtr();

			ptr.m_buffer = m_buffer;
			ptr.m_index = m_index;

			return ptr;
		}

		// 求当前字符串外缓冲区有效字符串长度
		public int Length
		{
			get
			{
				// Bytes remaining from the cursor to the end; for a 10-byte buffer at index 4 this
				// is 6.
				return m_buffer.Length - m_index;
			}
		}

		// 查找指定字节的第一次位置
		public BufferPtr IndexOf(char v)
		{
			return this.IndexOf(Convert.ToByte(v));
		}

		public BufferPtr LastIndexOf(char v)
		{
			return this.LastIndexOf(Convert.ToByte(v));
		}

		public BufferPtr LastIndexOf(byte v)
		{
			BufferPtr ptr = null;

			int cb = m_buffer.Length;

			// Scans backward from the last byte down to the cursor, so matches before the cursor
			// are not found; returns null when absent.
			for (int i = cb - 1; i >= m_index; i--)
			{
				if (m_buffer[i] == v)
				{
					ptr = new BufferPtr();
					ptr.m_index = i;
					ptr.m_buffer = m_buffer;
					break;
				}
			}

			return ptr;
		}

		// 查找指定字节的第一次位置
		public BufferPtr IndexOf(byte v)
		{
			BufferPtr ptr = null;

			int cb = m_buffer.Length;

			// Forward scan from the cursor; the hit becomes a new cursor on the same array and
			// this one stays where it is.
			for (int i = m_index; i < cb; i++)
			{
				if (m_buffer[i] == v)
				{
					ptr = new BufferPtr();
					ptr.m_index = i;
					ptr.m_buffer = m_buffer;
					break;
				}
			}

			return ptr;
		}

		// 查找指定字节的第一次位置
		public BufferPtr IndexOfAny(byte[] v)
		{
			BufferPtr ptr = null;

			int cb = m_buffer.Length;
			int cb_find = v.Length;

			for (int i = m_index; i < cb; i++)
			{
				byte value = m_buffer[i];

				// At each buffer position every byte of v is tried, so the earliest position
				// matching any of them wins; an empty v gives null.
				for (int j = 0; j < cb_find; j++)
				{
					if (value == v[j])
					{
						ptr = new BufferPtr();
						ptr.m_index = i;
						ptr.m_buffer = m_buffer;
						return ptr;
					}
				}
			}

			return ptr;
		}

		public BufferPtr IndexOfAny(string v)
		{
			byte[] b = Encoding.Default.GetBytes(v);

			return this.IndexOfAny(b);
		}

		public BufferPtr IndexOfEndCRLF()
		{
			BufferPtr ptr = IndexOfAny("\r\n");

			if (ptr == null)
				return null;

			// Steps past "\r\n", a lone "\r" or a lone "\n"; for "ab\r\ncd" the break is at 2, the
			// cursor moves to 3 then 4 and returns at 'c'.
			if (ptr.V == 13)
			{
				ptr++;

				if (ptr.V == 10)
				{
					ptr++;
				}
			}
			else
			{
				ptr++;
			}

			return ptr;
		}

		public BufferPtr IndexOfCRLF()
		{
			// Unlike IndexOfEndCRLF, the cursor is left on the break byte itself.
			BufferPtr ptr = IndexOfAny("\r\n");

			return ptr;
		}

		public BufferPtr IndexOfMidDCRLF()
		{

			// Works on a copy because the loop advances ptr with ++.
			BufferPtr ptr = this.Copy();

			while (true)
			{
				ptr = ptr.IndexOfCRLF();

				if (ptr == null) return null;

				if (ptr.V == 13)
				{
					ptr++;

					if (ptr.V == 10)
					{
						ptr++;
					}
				}
				else
				{
					ptr++;
				}

				// After stepping past one break, another CR or LF right away means an empty line,
				// the header/body boundary in "A\r\n\r\nB"; the result points at that second break
				// (index 3). If the data ends first, V yields 0, the next search fails and null is
				// returned.
				if (ptr.V == 13 || ptr.V == 10)
				{
					break;
				}
			}

			return ptr;
		}

		public BufferPtr IndexOfEndDCRLF()
		{
			BufferPtr ptr = this.Copy();

			while (true)
			{
				ptr = ptr.IndexOfCRLF();

				if (ptr == null) return null;

				if (ptr.V == 13)
				{
					ptr++;

					if (ptr.V == 10)
					{
						ptr++;
					}
				}
				else
				{
					ptr++;
				}

				if (ptr.V == 13 || ptr.V == 10)
				{
					break;
				}
			}

			// Also steps over the empty line's own break, so for "A\r\n\r\nB" the result is index
			// 5, the first body byte.
			if (ptr.V == 13)
			{
				ptr++;

				if (ptr.V == 10)
				{
					ptr++;
				}
			}
			else
			{
				ptr++;
			}

			return ptr;
		}

		public BufferPtr IndexOfDCRLF()
		{
			BufferPtr ptr = this.Copy();

			while (true)
			{
				ptr = ptr.IndexOfCRLF();

				if (ptr == null) return null;

				// Keeps the position of the first break of the pair, so for "A\r\n\r\nB" the
				// result is index 1, the end of the last header line.
				BufferPtr ptr1 = ptr.Copy();

				if (ptr.V == 13)
				{
					ptr++;

					if (ptr.V == 10)
					{
						ptr++;
					}
				}
				else
				{
					ptr++;
				}

				if (ptr.V == 13 || ptr.V == 10)
				{
					return ptr1;
				}
			}
		}

		//////////////////////////////////////////////////////////////////////////
		//
		// BufferPtr比较函数系列
		//
		//////////////////////////////////////////////////////////////////////////

		//
		//
		// 比较两个字符串
		//
		public static int strcmp(BufferPtr p1, string s)
		{
			BufferPtr p2;

			// 生成字符串指针
			p2 = Encoding.Default.GetBytes(s);

			// The string is encoded and wrapped through the implicit conversion, then compared
			// byte by byte.
			return strcmp(p1, p2);
		}

		//
		//
		// 比较两个字符串
		//
		public static int strcmp(BufferPtr p1, BufferPtr p2)
		{
			// Returns 0 for identical bytes to the end, -1 when p1 still has bytes after p2 ended,
			// 1 when p2 is longer, otherwise 1 if p1's differing byte is smaller or equal and -1
			// if larger; "abc" against "abd" stops at 'c' (0x63) below 'd' (0x64) and gives 1.
			BufferPtr p1_cur = p1.Copy();
			BufferPtr p2_cur = p2.Copy();

			// Stops at the first differing byte or when p1 reaches its end; the end reads as 0, so
			// a shorter side differs from the longer one there.
			for (; p1_cur.V == p2_cur.V && p1_cur.NotEof; p1_cur++, p2_cur++) ;

			// 如果刚才比较已经完毕
			if (p1_cur.V == p2_cur.V && p1_cur.Eof)
			{
				return 0;
			}
			else if (p1_cur.NotEof && p2_cur.Eof)
			{
				return -1;
			}
			else if (p2_cur.NotEof && p1_cur.Eof)
			{
				return 1;
			}
			else if (p1_cur.V <= p2_cur.V)
			{
				return 1;
			}
			else
			{
				return -1;
			}
		}

		//
		//
		// 比较两个字符串
		//
		public static int stricmp(BufferPtr p1, string s)
		{
			BufferPtr p2;

			// 生成字符串指针
			p2 = Encoding.Default.GetBytes(s);

			return stricmp(p1, p2);
		}

		//
		//
		// 比较两个字符串
		//
		public static int stricmp(BufferPtr p1, BufferPtr p2)
		{
			BufferPtr p1_cur = p1.Copy();
			BufferPtr p2_cur = p2.Copy();

			// Same walk as strcmp but on IV, so ASCII case is ignored: "From" and "FROM" compare
			// equal.
			for (; p1_cur.IV == p2_cur.IV && p1_cur.NotEof; p1_cur++, p2_cur++) ;

			// 如果刚才比较已经完毕
			if (p1_cur.IV == p2_cur.IV && p1_cur.Eof)
			{
				return 0;
			}
			else if (p1_cur.NotEof && p2_cur.Eof)
			{
				return -1;
			}
			else if (p2_cur.NotEof && p1_cur.Eof)
			{
				return 1;
			}
			else if (p1_cur.IV <= p2_cur.IV)
			{
				return 1;
			}
			else
			{
				return -1;
			}
		}

		// 
		// 比较两个字符串
		public static int strncmp(BufferPtr p1, string s, int count)
		{
			BufferPtr p2;

			// 生成字符串指针
			p2 = Encoding.Default.GetBytes(s);

			return strncmp(p1, p2, count);

		}

		// 
		// 比较两个字符串
		public static int strncmp(BufferPtr p1, BufferPtr p2, int count)
		{
			BufferPtr p1_cur = p1.Copy();
			BufferPtr p2_cur = p2.Copy();
			// i counts bytes compared, starting at 1 for the byte under the cursor, so the loop
			// advances at most count - 1 times.
			int i = 1;

			for (; p1_cur.V == p2_cur.V && p1_cur.NotEof && i < count; p1_cur++, p2_cur++, i++) ;

			// 如果刚才比较已经完毕
			if (p1_cur.V == p2_cur.V && i == count)
			{
				// Equal when the count-th bytes also match: for "abc" against "abd" with count 2,
				// the loop advances once to i = 2 and 'b' equals 'b'.
				return 0;
			}
			else if (p1_cur.Eof && p2_cur.Eof && i > 1)
			{
				// Both sides ending together after at least one step also counts as equal, even if
				// fewer than count bytes were compared.
				return 0;
			}
			else if (p1_cur.NotEof && p2_cur.Eof)
			{
				return -1;
			}
			else if (p2_cur.NotEof && p1_cur.Eof)
			{
				return 1;
			}
			else if (p1_cur.V <= p2_cur.V)
			{
				return 1;
			}
			else
			{
				return -1;
			}
		}

		// 
		// 比较两个字符串
		public static int strnicmp(BufferPtr p1, string s, int count)
		{
			BufferPtr p2;

			// 生成字符串指针
			p2 = Encoding.Default.GetBytes(s);

			return strnicmp(p1, p2, count);

		}

		public static BufferPtr strstr(BufferPtr ptr, string find)
		{
			BufferPtr ptr_find;

			// 生成字符串指针
			ptr_find = Encoding.Default.GetBytes(find);

			// Tries each start position from the cursor, comparing ptr_find.Length bytes with
			// strncmp; the returned cursor is the working copy, so ptr itself does not move, and
			// null means no position matched.
			for (BufferPtr ptr_tmp = ptr.Copy(); !ptr_tmp.Eof; ptr_tmp++)
			{
				if (strncmp(ptr_tmp, ptr_find, ptr_find.Length) == 0)
				{
					return ptr_tmp;
				}
			}

			return null;
		}

		// 
		// 比较两个字符串
		public static int strnicmp(BufferPtr p1, BufferPtr p2, int count)
		{
			BufferPtr p1_cur = p1.Copy();
			BufferPtr p2_cur = p2.Copy();
			int i = 1;

			// Same walk as strncmp but on IV, ignoring ASCII case.
			for (; p1_cur.IV == p2_cur.IV && p1_cur.NotEof && i < count; p1_cur++, p2_cur++, i++) ;

			// 如果刚才比较已经完毕
			if (p1_cur.IV == p2_cur.IV && i == count)
			{
				return 0;
			}
			else if (p1_cur.Eof && p2_cur.Eof && i > 1)
			{
				return 0;
			}
			else if (p1_cur.NotEof && p2_cur.Eof)
			{
				return -1;
			}
			else if (p2_cur.NotEof && p1_cur.Eof)
			{
				return 1;
			}
			else if (p1_cur.IV <= p2_cur.IV)
			{
				return 1;
			}
			else
			{
				return -1;
			}
		}

		// 
		// 返回当前内容的字符串
		//
		override public string ToString()
		{
			// Decodes everything from the cursor to the end with Encoding.Default.
			return Encoding.Default.GetString(m_buffer, m_index, Length);
		}

		// 返回当前内容的字符串，最多 count 字节
		//
		public string ToString(int count)
		{
			// Clamps count to the remaining bytes: with 10 left and count 50, 10 bytes are
			// decoded.
			if ((m_buffer.Length - m_index) < count)
			{
				count = m_buffer.Length - m_index;
			}
			return Encoding.Default.GetString(m_buffer, m_index, count);
		}

	} // class BufferPtr

}
