/*
 * Wraps a StringBuilder with C++-style string methods (find, rfind, erase, insert, substr, append)
 * that work on char indexes. Byte overloads convert with Convert.ToChar, so each byte becomes the
 * char with the same code 0–255, and getByte goes back with Convert.ToByte. substr returns a new
 * StdString holding a copied piece, while erase, insert and append change this one in place.
 */
using System;
using Microsoft.Exchange.Data.Transport;
using System.Collections.Generic;
using System.Text;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport.Email;
using Microsoft.Exchange.Data.Transport.Smtp;
using System.Security.Cryptography;

namespace EvveLix
{
	// 字符串操作类
	class StdString
	{
        protected StringBuilder _s = new StringBuilder();

        public StdString()
        {

        }

        public int find(char v)
        {
            int i;
            int cCount;
            int pos;

            // -1 means not found, as in rfind.
            pos = -1;

            cCount = _s.Length;

            // Scans from the start and stops at the first match.
            for (i = 0; i < cCount; i++)
            {
                if (v == _s[i]) 
                { 
                    pos = i;
                    break; 
                }
            }

            return pos;
        }

        public int find(byte v)
        {
			return this.find( Convert.ToChar(v) );
        }

        public int rfind(char v)
        {
            int i;
            int cCount;
            int pos;

            pos = -1;

            cCount = _s.Length;

            // Scans from the end, so the last occurrence is returned.
            for (i = cCount - 1; i >= 0; i--)
            {
                if (v == _s[i])
                {
                    pos = i;
                    break;
                }
            }

            return pos;
        }

        public int rfind(byte v)
        {
			return this.rfind( Convert.ToChar(v) );
        }

        public int size()
        {
            return _s.Length;
        }

        public void erase()
        {
            // Removes all content, leaving length 0.
            this._s.Remove(0, this._s.Length);
        }

        public void erase(int index, int size)
        {
            this._s.Remove(index, size);
        }

        public void insert(int index, string v)
        {
            this._s.Insert(index, v);
        }

        public void insert(int index, char v)
        {
            this._s.Insert(index, v);
        }

        public void insert(int index, byte v)
        {
			this._s.Insert( index, Convert.ToChar( v ) );
        }

        public void reserve(int size)
        {
            // Only ensures capacity; the length and content are unchanged.
            this._s.EnsureCapacity( size );
        }

        public StdString substr(int startIndex, int size)
        {
            StdString s = new StdString();

            // The piece is copied into a fresh builder, so later edits to either object do not
            // affect the other.
            s.append(this.substring(startIndex, size));

            return s;
        }

        public StdString substr(int startIndex)
        {
            StdString s = new StdString();

            s.append(this.substring(startIndex));

            return s;
        }

        public string substring(int startIndex, int size)
        {
            return this._s.ToString(startIndex, size);
        }

        public string substring(int startIndex)
        {
            // Runs from startIndex to the end; startIndex equal to the length gives "".
            return this._s.ToString(startIndex, this._s.Length - startIndex);
        }

        public void append(string v)
        {
            this._s.Append(v);
        }

        public void append(string v, int startIndex, int size)
        {
            this._s.Append(v.Substring(startIndex, size));
        }

        public void append(char v)
        {
            this._s.Append(v);
        }

        public void append(byte v)
        {
            this._s.Append( Convert.ToChar( v ) );
        }

        public char getChar(int index)
        {
            return this._s[index];
        }

        public byte getByte(int index)
        {
            // Convert.ToByte throws OverflowException for a char above 255, such as one inserted
            // through the string overloads.
            return Convert.ToByte( this._s[index] );
        }

        public override string ToString()
        {
            return this._s.ToString();
        }

	}
}
