// Stand-in for Microsoft SQL Server (which cannot run on this machine), used by the tests and the
// local site. It speaks enough of the TDS protocol for Mono's SqlClient and stores the data in
// SQLite. This file: TDS packet framing, token writing and the encoding of typed values.
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
	/// <summary>Reads whole request messages and writes responses split into packets.</summary>
	sealed class TdsChannel
	{
		readonly Stream stream;
		byte nextPacketId = 1;
		public int PacketSize = 4096;
		public ushort Spid;

		public TdsChannel(Stream stream, ushort spid)
		{
			this.stream = stream;
			Spid = spid;
		}

		public sealed class Message
		{
			public byte Type;
			public byte Status;
			public byte[] Data;
		}

		/// <summary>Returns null when the client closed the connection.</summary>
		public Message Read()
		{
			var data = new MemoryStream();
			var header = new byte[8];
			Message msg = null;
			while (true)
			{
				if (!ReadFully(header, 8))
				{
					if (msg == null)
						return null;
					throw new EndOfStreamException("connection closed inside a TDS message");
				}
				int length = (header[2] << 8) | header[3];
				if (length < 8)
					throw new InvalidDataException("bad TDS packet length " + length);
				if (msg == null)
					msg = new Message { Type = header[0], Status = header[1] };
				var body = new byte[length - 8];
				if (!ReadFully(body, body.Length))
					throw new EndOfStreamException("connection closed inside a TDS packet");
				data.Write(body, 0, body.Length);
				if ((header[1] & 0x01) != 0)
					break;
			}
			msg.Data = data.ToArray();
			return msg;
		}

		bool ReadFully(byte[] buffer, int count)
		{
			int done = 0;
			while (done < count)
			{
				int n = stream.Read(buffer, done, count - done);
				if (n <= 0)
					return false;
				done += n;
			}
			return true;
		}

		public void Write(byte type, byte[] data, int length)
		{
			int max = PacketSize - 8;
			int pos = 0;
			do
			{
				int n = Math.Min(max, length - pos);
				var packet = new byte[n + 8];
				packet[0] = type;
				packet[1] = (byte)(pos + n >= length ? 1 : 0);
				packet[2] = (byte)((n + 8) >> 8);
				packet[3] = (byte)(n + 8);
				packet[4] = (byte)(Spid >> 8);
				packet[5] = (byte)Spid;
				packet[6] = nextPacketId++;
				packet[7] = 0;
				Buffer.BlockCopy(data, pos, packet, 8, n);
				stream.Write(packet, 0, packet.Length);
				pos += n;
			}
			while (pos < length);
			stream.Flush();
		}
	}

	/// <summary>Little-endian reader over a request message.</summary>
	sealed class TdsReader
	{
		readonly byte[] buf;
		public int Pos;

		public TdsReader(byte[] buf)
		{
			this.buf = buf;
		}

		public bool AtEnd { get { return Pos >= buf.Length; } }
		public byte Peek() { return buf[Pos]; }

		void Need(int n)
		{
			if (Pos + n > buf.Length)
				throw new InvalidDataException("TDS message is shorter than expected");
		}

		public byte U8() { Need(1); return buf[Pos++]; }
		public ushort U16() { Need(2); ushort v = (ushort)(buf[Pos] | (buf[Pos + 1] << 8)); Pos += 2; return v; }
		public int I32() { Need(4); int v = BitConverter.ToInt32(buf, Pos); Pos += 4; return v; }
		public uint U32() { return (uint)I32(); }
		public long I64() { Need(8); long v = BitConverter.ToInt64(buf, Pos); Pos += 8; return v; }

		public byte[] Bytes(int n)
		{
			Need(n);
			var b = new byte[n];
			Buffer.BlockCopy(buf, Pos, b, 0, n);
			Pos += n;
			return b;
		}

		public string Chars(int count)
		{
			Need(count * 2);
			string s = Encoding.Unicode.GetString(buf, Pos, count * 2);
			Pos += count * 2;
			return s;
		}

		public string BVarChar() { return Chars(U8()); }
		public string UsVarChar() { return Chars(U16()); }

		/// <summary>Skips the ALL_HEADERS block that starts SQL batch, RPC and transaction requests.</summary>
		public void SkipAllHeaders()
		{
			int total = I32();
			if (total < 4 || total > buf.Length)
				throw new InvalidDataException("bad ALL_HEADERS length");
			Pos = total;
		}

		/// <summary>Reads a partially length-prefixed value (varchar(max) and the like).</summary>
		public byte[] Plp()
		{
			ulong total = (ulong)I64();
			if (total == 0xFFFFFFFFFFFFFFFFUL)
				return null;
			var data = new MemoryStream();
			while (true)
			{
				int chunk = I32();
				if (chunk == 0)
					break;
				data.Write(Bytes(chunk), 0, chunk);
			}
			return data.ToArray();
		}
	}

	/// <summary>Type information of a parameter sent by the client.</summary>
	sealed class TdsTypeInfo
	{
		public byte Type;
		public int MaxLen;
		public byte Precision;
		public byte Scale;
		public byte[] Collation;
		public bool Plp;
	}

	/// <summary>The column types the stand-in sends back.</summary>
	enum ColKind { Guid, Int1, Int2, Int4, Int8, Bit, Real, Float, SmallMoney, Money, DateTime, Date, DateTime2, Decimal, NVarChar, VarBinary }

	sealed class ColumnInfo
	{
		public string Name;
		public ColKind Kind;
		public int Size;          // characters or bytes; -1 means (max)
		public byte Precision;
		public byte Scale;
	}

	/// <summary>Builds the tokens of one response message.</summary>
	sealed class TdsWriter
	{
		public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };	// SQL_Latin1_General_CP1_CI_AS
		static readonly DateTime SqlEpoch = new DateTime(1900, 1, 1);

		MemoryStream ms = new MemoryStream();

		public int Length { get { return (int)ms.Length; } }
		public byte[] Buffer { get { return ms.GetBuffer(); } }
		public void Clear() { ms.SetLength(0); }

		public void Append(TdsWriter other) { ms.Write(other.Buffer, 0, other.Length); }
		public void U8(int v) { ms.WriteByte((byte)v); }
		public void U16(int v) { U8(v); U8(v >> 8); }
		public void I32(int v) { U16(v); U16(v >> 16); }
		public void I64(long v) { I32((int)v); I32((int)(v >> 32)); }
		public void Bytes(byte[] b) { ms.Write(b, 0, b.Length); }
		public void Chars(string s) { Bytes(Encoding.Unicode.GetBytes(s)); }
		public void BVarChar(string s) { U8(s.Length); Chars(s); }
		public void UsVarChar(string s) { U16(s.Length); Chars(s); }

		static byte[] BVarCharBytes(string s)
		{
			var b = new byte[1 + s.Length * 2];
			b[0] = (byte)s.Length;
			Encoding.Unicode.GetBytes(s, 0, s.Length, b, 1);
			return b;
		}

		static byte[] BVarByteBytes(byte[] v)
		{
			var b = new byte[1 + (v == null ? 0 : v.Length)];
			b[0] = (byte)(v == null ? 0 : v.Length);
			if (v != null)
				System.Buffer.BlockCopy(v, 0, b, 1, v.Length);
			return b;
		}

		void EnvChangeRaw(byte type, byte[] newValue, byte[] oldValue)
		{
			U8(0xE3);
			U16(1 + newValue.Length + oldValue.Length);
			U8(type);
			Bytes(newValue);
			Bytes(oldValue);
		}

		/// <summary>ENVCHANGE with text values (database, language, packet size).</summary>
		public void EnvChange(byte type, string newValue, string oldValue)
		{
			EnvChangeRaw(type, BVarCharBytes(newValue), BVarCharBytes(oldValue));
		}

		/// <summary>ENVCHANGE with binary values (collation, transactions, reset ack).</summary>
		public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
		{
			EnvChangeRaw(type, BVarByteBytes(newValue), BVarByteBytes(oldValue));
		}

		public void LoginAck()
		{
			const string prog = "Microsoft SQL Server";
			// This always answers TDS 7.4 and server version 11.0.3000, whatever the login asked
			// for. SQL Server instead answers with the TDS version it settles on with the client.
			U8(0xAD);
			U16(1 + 4 + 1 + prog.Length * 2 + 4);
			U8(1);                                  // SQL_TSQL
			U8(0x74); U8(0x00); U8(0x00); U8(0x04); // TDS 7.4, sent most significant byte first
			BVarChar(prog);
			U8(11); U8(0); U8(0x0B); U8(0xB8);      // server version 11.0.3000
		}

		public const int DoneMore = 0x1, DoneError = 0x2, DoneCount = 0x10, DoneAttn = 0x20;
		public const byte TokDone = 0xFD, TokDoneProc = 0xFE, TokDoneInProc = 0xFF;

		public void Done(byte token, int status, int curCmd, long rowCount)
		{
			U8(token);
			U16(status);
			U16(curCmd);
			I64(rowCount);
		}

		public void Message(bool isError, int number, byte state, byte severity, string text)
		{
			if (text.Length > 4000)
				text = text.Substring(0, 4000);
			var body = new TdsWriter();
			body.I32(number);
			body.U8(state);
			body.U8(severity);
			body.UsVarChar(text);
			// The server name is fixed, the procedure name is empty and the line number is always
			// 1, unlike SQL Server, which sends its own name and the line of the batch the message
			// came from.
			body.BVarChar("SqlServerStandIn");
			body.BVarChar("");
			body.I32(1);
			U8(isError ? 0xAA : 0xAB);
			U16(body.Length);
			ms.Write(body.Buffer, 0, body.Length);
		}

		public void ReturnStatus(int value)
		{
			U8(0x79);
			I32(value);
		}

		public void ColMetadata(IList<ColumnInfo> cols)
		{
			U8(0x81);
			U16(cols.Count);
			foreach (var c in cols)
			{
				I32(0);         // user type
				// Every column is reported as nullable, unlike SQL Server, which sends each
				// column's declared nullability.
				U16(0x0001);    // nullable
				switch (c.Kind)
				{
					case ColKind.Guid: U8(0x24); U8(16); break;
					case ColKind.Int1: U8(0x26); U8(1); break;
					case ColKind.Int2: U8(0x26); U8(2); break;
					case ColKind.Int4: U8(0x26); U8(4); break;
					case ColKind.Int8: U8(0x26); U8(8); break;
					case ColKind.Bit: U8(0x68); U8(1); break;
					case ColKind.Real: U8(0x6D); U8(4); break;
					case ColKind.Float: U8(0x6D); U8(8); break;
					case ColKind.SmallMoney: U8(0x6E); U8(4); break;
					case ColKind.Money: U8(0x6E); U8(8); break;
					case ColKind.DateTime: U8(0x6F); U8(8); break;
					case ColKind.Date: U8(0x28); break;
					case ColKind.DateTime2: U8(0x2A); U8(7); break;
					// Decimal is always described as 17 bytes. SQL Server sizes it from the
					// precision: 5, 9, 13 or 17 bytes.
					case ColKind.Decimal: U8(0x6A); U8(17); U8(c.Precision); U8(c.Scale); break;
					case ColKind.NVarChar: U8(0xE7); U16(c.Size < 0 ? 0xFFFF : c.Size * 2); Bytes(Collation); break;
					case ColKind.VarBinary: U8(0xA5); U16(c.Size < 0 ? 0xFFFF : c.Size); break;
				}
				string name = c.Name ?? "";
				BVarChar(name.Length > 128 ? name.Substring(0, 128) : name);
			}
		}

		/// <summary>Writes a ROW token; values are already of the CLR type matching each column kind.</summary>
		public void Row(IList<ColumnInfo> cols, object[] values)
		{
			U8(0xD1);
			for (int i = 0; i < cols.Count; i++)
				Value(cols[i], values[i]);
		}

		void Value(ColumnInfo c, object v)
		{
			bool isNull = v == null || v is DBNull;
			switch (c.Kind)
			{
				case ColKind.NVarChar:
				case ColKind.VarBinary:
					byte[] data = isNull ? null : c.Kind == ColKind.NVarChar ? Encoding.Unicode.GetBytes((string)v) : (byte[])v;
					if (c.Size < 0)
					{
						if (data == null)
							I64(-1);
						else
						{
							I64(data.Length);
							if (data.Length > 0)
							{
								I32(data.Length);
								Bytes(data);
							}
							I32(0);
						}
					}
					else if (data == null)
						U16(0xFFFF);
					else
					{
						U16(data.Length);
						Bytes(data);
					}
					return;
			}
			if (isNull)
			{
				U8(0);
				return;
			}
			switch (c.Kind)
			{
				case ColKind.Guid: U8(16); Bytes(((Guid)v).ToByteArray()); break;
				case ColKind.Int1: U8(1); U8((byte)v); break;
				case ColKind.Int2: U8(2); U16((short)v); break;
				case ColKind.Int4: U8(4); I32((int)v); break;
				case ColKind.Int8: U8(8); I64((long)v); break;
				case ColKind.Bit: U8(1); U8((bool)v ? 1 : 0); break;
				case ColKind.Real: U8(4); Bytes(BitConverter.GetBytes((float)v)); break;
				case ColKind.Float: U8(8); Bytes(BitConverter.GetBytes((double)v)); break;
				case ColKind.SmallMoney: U8(4); I32(checked((int)decimal.Round((decimal)v * 10000m))); break;
				case ColKind.Money:
					long money = (long)decimal.Round((decimal)v * 10000m);
					U8(8);
					I32((int)(money >> 32));
					I32((int)money);
					break;
				case ColKind.DateTime:
					{
						var d = (DateTime)v;
						// Values before 1900-01-01 are raised to that day, unlike SQL Server,
						// whose datetime reaches back to 1753 through a negative day count.
						if (d < SqlEpoch)
							d = SqlEpoch;
						int days = (d.Date - SqlEpoch).Days;
						long ticks = (long)Math.Round(d.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
						if (ticks >= 300L * 86400)
						{
							days++;
							ticks = 0;
						}
						U8(8);
						I32(days);
						I32((int)ticks);
						break;
					}
				case ColKind.Date:
					U8(3);
					Date3((DateTime)v);
					break;
				case ColKind.DateTime2:
					{
						var d = (DateTime)v;
						long t = d.TimeOfDay.Ticks;
						U8(8);
						U8((int)t); U8((int)(t >> 8)); U8((int)(t >> 16)); U8((int)(t >> 24)); U8((int)(t >> 32));
						Date3(d);
						break;
					}
				case ColKind.Decimal:
					{
						SqlDecimal sd = SqlDecimal.ConvertToPrecScale(new SqlDecimal((decimal)v), c.Precision, c.Scale);
						int[] bits = sd.Data;
						U8(17);
						U8(sd.IsPositive ? 1 : 0);
						foreach (int b in bits)
							I32(b);
						break;
					}
			}
		}

		void Date3(DateTime d)
		{
			int days = (d.Date - DateTime.MinValue).Days;
			U8(days); U8(days >> 8); U8(days >> 16);
		}
	}

	/// <summary>Decoding of typed RPC parameter values.</summary>
	static class TdsValues
	{
		static readonly DateTime SqlEpoch = new DateTime(1900, 1, 1);

		public static TdsTypeInfo ReadTypeInfo(TdsReader r)
		{
			var ti = new TdsTypeInfo { Type = r.U8() };
			switch (ti.Type)
			{
				case 0x1F: ti.MaxLen = 0; break;                     // NULLTYPE
				case 0x30: case 0x32: ti.MaxLen = 1; break;          // INT1, BIT
				case 0x34: ti.MaxLen = 2; break;                     // INT2
				case 0x38: case 0x3A: case 0x3B: case 0x7A: ti.MaxLen = 4; break; // INT4, DATETIM4, FLT4, MONEY4
				case 0x3C: case 0x3D: case 0x3E: case 0x7F: ti.MaxLen = 8; break; // MONEY, DATETIME, FLT8, INT8
				case 0x24: case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F:
					ti.MaxLen = r.U8();
					break;
				case 0x6A: case 0x6C:                                // DECIMALN, NUMERICN
					ti.MaxLen = r.U8();
					ti.Precision = r.U8();
					ti.Scale = r.U8();
					break;
				case 0x28: break;                                    // DATEN
				case 0x29: case 0x2A: case 0x2B: ti.Scale = r.U8(); break; // TIMEN, DATETIME2N, DATETIMEOFFSETN
				case 0xA5: case 0xAD:                                // BIGVARBIN, BIGBINARY
					ti.MaxLen = r.U16();
					ti.Plp = ti.MaxLen == 0xFFFF;
					break;
				case 0xA7: case 0xAF: case 0xE7: case 0xEF:          // BIGVARCHR, BIGCHAR, NVARCHAR, NCHAR
					ti.MaxLen = r.U16();
					ti.Plp = ti.MaxLen == 0xFFFF;
					ti.Collation = r.Bytes(5);
					break;
				case 0x22:                                           // IMAGE
					ti.MaxLen = r.I32();
					break;
				case 0x23: case 0x63:                                // TEXT, NTEXT
					ti.MaxLen = r.I32();
					ti.Collation = r.Bytes(5);
					break;
				case 0xF1:                                           // XML
					if (r.U8() != 0)
					{
						r.BVarChar();
						r.BVarChar();
						r.UsVarChar();
					}
					ti.Plp = true;
					break;
				default:
					throw new TSqlError(8009, "The stand-in does not support parameters of TDS type 0x" + ti.Type.ToString("X2") + ".");
			}
			return ti;
		}

		/// <summary>The T-SQL name of a parameter type, used to reason about expressions.</summary>
		public static string TypeName(TdsTypeInfo ti)
		{
			switch (ti.Type)
			{
				case 0x24: return "uniqueidentifier";
				case 0x30: return "tinyint";
				case 0x34: return "smallint";
				case 0x38: return "int";
				case 0x7F: return "bigint";
				case 0x26: return ti.MaxLen == 1 ? "tinyint" : ti.MaxLen == 2 ? "smallint" : ti.MaxLen == 8 ? "bigint" : "int";
				case 0x32: case 0x68: return "bit";
				case 0x3B: return "real";
				case 0x3E: return "float";
				case 0x6D: return ti.MaxLen == 4 ? "real" : "float";
				case 0x7A: return "smallmoney";
				case 0x3C: return "money";
				case 0x6E: return ti.MaxLen == 4 ? "smallmoney" : "money";
				case 0x3A: return "smalldatetime";
				case 0x3D: return "datetime";
				case 0x6F: return ti.MaxLen == 4 ? "smalldatetime" : "datetime";
				case 0x6A: case 0x6C: return "decimal";
				case 0x28: return "date";
				case 0x29: return "time";
				case 0x2A: return "datetime2";
				case 0x2B: return "datetimeoffset";
				case 0xA5: case 0x22: return "varbinary";
				case 0xAD: return "binary";
				case 0xA7: return "varchar";
				case 0xAF: return "char";
				case 0x23: return "text";
				case 0xE7: return "nvarchar";
				case 0xEF: return "nchar";
				case 0x63: return "ntext";
				case 0xF1: return "xml";
				default: return "sql_variant";
			}
		}

		/// <summary>Reads one value; returns null for SQL NULL.</summary>
		public static object ReadValue(TdsReader r, TdsTypeInfo ti)
		{
			switch (ti.Type)
			{
				case 0x1F: return null;
				case 0x30: return FixedOrN(r, 1, ti);
				case 0x32: return r.U8() != 0;
				case 0x34: case 0x38: case 0x7F: case 0x3A: case 0x3B: case 0x3C: case 0x3D: case 0x3E: case 0x7A:
					return FixedOrN(r, ti.MaxLen, ti);
				case 0x24: case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F:
					{
						int len = r.U8();
						return len == 0 ? null : FixedOrN(r, len, ti);
					}
				case 0x6A: case 0x6C:
					{
						int len = r.U8();
						if (len == 0)
							return null;
						bool positive = r.U8() != 0;
						var data = new int[4];
						for (int i = 0; i < (len - 1) / 4; i++)
							data[i] = r.I32();
						return new SqlDecimal(Math.Max((byte)1, ti.Precision), ti.Scale, positive, data).Value;
					}
				case 0x28:
					{
						int len = r.U8();
						return len == 0 ? (object)null : ReadDate3(r);
					}
				case 0x29: case 0x2A: case 0x2B:
					{
						int len = r.U8();
						if (len == 0)
							return null;
						int timeLen = ti.Scale <= 2 ? 3 : ti.Scale <= 4 ? 4 : 5;
						long units = 0;
						for (int i = 0; i < timeLen; i++)
							units |= (long)r.U8() << (8 * i);
						for (int i = ti.Scale; i < 7; i++)
							units *= 10;
						var time = new TimeSpan(units);
						if (ti.Type == 0x29)
							return time;
						DateTime date = ReadDate3(r) + time;
						if (ti.Type == 0x2B)
						{
							short offset = (short)r.U16();
							return new DateTimeOffset(date, TimeSpan.Zero).ToOffset(TimeSpan.FromMinutes(offset)).DateTime;
						}
						return date;
					}
				case 0xA5: case 0xAD: case 0xA7: case 0xAF: case 0xE7: case 0xEF: case 0xF1:
					{
						byte[] data;
						if (ti.Plp)
							data = r.Plp();
						else
						{
							int len = r.U16();
							data = len == 0xFFFF ? null : r.Bytes(len);
						}
						return Decode(data, ti);
					}
				case 0x22: case 0x23: case 0x63:
					{
						int len = r.I32();
						return len == -1 ? null : Decode(r.Bytes(len), ti);
					}
			}
			throw new TSqlError(8009, "Unsupported parameter type 0x" + ti.Type.ToString("X2") + ".");
		}

		static object Decode(byte[] data, TdsTypeInfo ti)
		{
			if (data == null)
				return null;
			switch (ti.Type)
			{
				case 0xE7: case 0xEF: case 0x63: case 0xF1:
					return Encoding.Unicode.GetString(data);
				case 0xA7: case 0xAF: case 0x23:
					return CodePage(ti.Collation).GetString(data);
				default:
					return data;
			}
		}

		static Encoding CodePage(byte[] collation)
		{
			try
			{
				int lcid = collation == null ? 0x409 : collation[0] | (collation[1] << 8) | ((collation[2] & 0x0F) << 16);
				if (collation != null && (collation[3] & 0x04) != 0)
					return Encoding.UTF8;
				int cp = new System.Globalization.CultureInfo(lcid).TextInfo.ANSICodePage;
				return Encoding.GetEncoding(cp > 0 ? cp : 1252);
			}
			catch (Exception)
			{
				try { return Encoding.GetEncoding(1252); }
				catch (Exception) { return Encoding.GetEncoding(28591); }
			}
		}

		static DateTime ReadDate3(TdsReader r)
		{
			int days = r.U8() | (r.U8() << 8) | (r.U8() << 16);
			return DateTime.MinValue.AddDays(days);
		}

		static object FixedOrN(TdsReader r, int len, TdsTypeInfo ti)
		{
			switch (ti.Type)
			{
				case 0x24: return new Guid(r.Bytes(16));
				case 0x68: case 0x32: return r.U8() != 0;
				case 0x6D: case 0x3B: case 0x3E:
					return len == 4 ? (double)BitConverter.ToSingle(r.Bytes(4), 0) : BitConverter.ToDouble(r.Bytes(8), 0);
				case 0x6E: case 0x3C: case 0x7A:
					if (len == 4)
						return r.I32() / 10000m;
					long hi = r.I32();
					long lo = r.U32();
					return ((hi << 32) | lo) / 10000m;
				case 0x6F: case 0x3A: case 0x3D:
					if (len == 4)
					{
						int d = r.U16();
						int m = r.U16();
						return SqlEpoch.AddDays(d).AddMinutes(m);
					}
					int days = r.I32();
					uint ticks = r.U32();
					return SqlEpoch.AddDays(days).AddMilliseconds((int)(ticks / 0.3 + 0.5));
				default:
					switch (len)
					{
						case 1: return (long)r.U8();
						case 2: return (long)(short)r.U16();
						case 4: return (long)r.I32();
						default: return r.I64();
					}
			}
		}
	}

	/// <summary>An error reported to the client as a TDS ERROR token.</summary>
	sealed class TSqlError : Exception
	{
		public readonly int Number;
		public readonly byte Severity;

		public TSqlError(int number, string message, byte severity = 16) : base(message)
		{
			Number = number;
			Severity = severity;
		}
	}
}
