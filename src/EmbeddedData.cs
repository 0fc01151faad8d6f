using System;
using System.IO;
using System.Reflection;

internal class EmbeddedData {
	public static int GetInt(int a) {
		return EmbeddedData.ResourceTables.Instance.Ints[a];
	}

	public static long GetLong(int a) {
		return EmbeddedData.ResourceTables.Instance.Longs[a];
	}

	public static float GetFloat(int a) {
		return EmbeddedData.ResourceTables.Instance.Floats[a];
	}

	public static double GetDouble(int a) {
		return EmbeddedData.ResourceTables.Instance.Doubles[a];
	}

	public static System.Array LoadArray(byte[] a) {
		System.IO.Stream stream = StreamDecompressor.du(new System.IO.MemoryStream(a));
		try {
			return EmbeddedData.ResourceTables.ReadArray(stream);
		} finally {
			if (stream != null) {
				((IDisposable)stream).Dispose();
			}
		}
	}

	public static string DecodeString() {
		char[] array = "áßÕçü".ToCharArray();
		int num = array.Length;
		while ((num = num - 1) >= 0) {
			array[num] = (char)(array[num] ^ '\u0096');
		}
		return new string(array);
	}

	private sealed class ResourceTables {
		private static readonly EmbeddedData.StringDecoder ResourceName = new EmbeddedData.StringDecoder(EmbeddedData.DecodeString);

		/// <summary>
		/// Must stay below ResourceName: static initializers run in textual order, so the
		/// constructor would otherwise call a null delegate.
		/// </summary>
		public static readonly EmbeddedData.ResourceTables Instance = new EmbeddedData.ResourceTables();

		private ResourceTables() {
			Stream stream = StreamDecompressor.du(Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName()));
			this.Load(stream);
		}

		/// <summary>
		/// Layout is fixed: int, long, float and double tables in that order, each led by a masked
		/// count. A count of zero or less leaves that table null, so its getter throws.
		/// </summary>
		private void Load(Stream a) {
			BinaryReader binaryReader = new BinaryReader(a);
			int num = binaryReader.ReadInt32() ^ 2146290229;
			if (num > 0) {
				this.Ints = new int[num];
				// Fills from the last index down, so the first stored value lands at the highest
				// index.
				while ((num = num - 1) >= 0) {
					this.Ints[num] = binaryReader.ReadInt32() ^ 542732870;
				}
			}
			num = binaryReader.ReadInt32() ^ 2119139380;
			if (num > 0) {
				this.Longs = new long[num];
				while ((num = num - 1) >= 0) {
					this.Longs[num] = binaryReader.ReadInt64() ^ 2084160948L;
				}
			}
			num = binaryReader.ReadInt32() ^ 724018577;
			if (num > 0) {
				this.Floats = new float[num];
				while ((num = num - 1) >= 0) {
					this.Floats[num] = binaryReader.ReadSingle();
				}
			}
			num = binaryReader.ReadInt32() ^ 1617291693;
			if (num > 0) {
				this.Doubles = new double[num];
				while ((num = num - 1) >= 0) {
					this.Doubles[num] = binaryReader.ReadDouble();
				}
			}
		}

		/// <summary>
		/// Type codes 1 and 2 return byte and char arrays directly; the type name is still read so
		/// the stream stays aligned.
		/// </summary>
		internal static Array ReadArray(Stream a) {
			BinaryReader binaryReader = new BinaryReader(a);
			int num = binaryReader.ReadInt32() ^ 848225909;
			string text = binaryReader.ReadString();
			byte b = binaryReader.ReadByte();
			if (b == 1) {
				byte[] array = new byte[num];
				binaryReader.Read(array, 0, num);
				return array;
			}
			if (b == 2) {
				return binaryReader.ReadChars(num);
			}
			// Throws if the named type cannot be resolved.
			Array array2 = Array.CreateInstance(Type.GetType(text, true), num);
			ResourceTables.FillArray(b, array2, num, binaryReader);
			return array2;
		}

		private static void FillArray(byte a, Array b, int c, BinaryReader d) {
			for (int i = 0; i < c; i++) {
				object value;
				switch (a) {
				case 3:
					value = d.ReadBoolean();
					break;
				case 4:
					value = d.ReadDouble();
					break;
				case 5:
					value = d.ReadInt16();
					break;
				case 6:
					value = d.ReadInt32();
					break;
				case 7:
					value = d.ReadInt64();
					break;
				case 8:
					value = d.ReadSByte();
					break;
				case 9:
					value = d.ReadSingle();
					break;
				case 10:
					value = d.ReadUInt16();
					break;
				case 11:
					value = d.ReadUInt32();
					break;
				case 12:
					value = d.ReadUInt64();
					break;
				case 13:
					value = d.ReadDecimal();
					break;
				default:
					throw new InvalidOperationException();
				}
				// The element type must accept the boxed value, or SetValue throws.
				b.SetValue(value, i);
			}
		}

		internal int[] Ints;

		internal long[] Longs;

		internal float[] Floats;

		internal double[] Doubles;
	}

	private delegate string StringDecoder();
}
