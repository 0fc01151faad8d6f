/*
 * Reads numeric constants and typed arrays from compressed embedded data. A singleton, created
 * when first used, decompresses a manifest resource and fills four tables (ints, longs, floats,
 * doubles), which the static getters read by index. LoadArray takes a caller's byte buffer instead
 * and rebuilds one array from a header holding a masked length, a type name and a type code. Both
 * paths pass their input through StreamDecompressor.du first.
 */
using System;
using System.IO;
using System.Reflection;

internal class EmbeddedData {
	public static int GetInt(int index) {
		// If the stored count for a table is zero or negative, that table stays null, so any
		// getter on it throws.
		return EmbeddedData.ResourceTables.Instance.Ints[index];
	}

	public static long GetLong(int index) {
		return EmbeddedData.ResourceTables.Instance.Longs[index];
	}

	public static float GetFloat(int index) {
		return EmbeddedData.ResourceTables.Instance.Floats[index];
	}

	public static double GetDouble(int index) {
		return EmbeddedData.ResourceTables.Instance.Doubles[index];
	}

	public static System.Array LoadArray(byte[] data) {
		// The finally disposes the decompressed stream even when ReadArray throws.
		System.IO.Stream stream = StreamDecompressor.du(new System.IO.MemoryStream(data));
		try {
			return EmbeddedData.ResourceTables.ReadArray(stream);
		} finally {
			if (stream != null) {
				stream.Dispose();
			}
		}
	}

	public static string DecodeString() {
		char[] array = "áßÕçü".ToCharArray();
		int num = array.Length;
		// Each character is XORed with the same key, working from the last index down to 0.
		while ((num = num - 1) >= 0) {
			array[num] = (char)(array[num] ^ '\u0096');
		}
		return new string(array);
	}

	private sealed class ResourceTables {
		/// <summary>
		/// This field must stay declared above Instance: static initializers run in textual order,
		/// so moving it below would leave it null when the constructor calls it.
		/// </summary>
		private static readonly EmbeddedData.StringDecoder ResourceName = new EmbeddedData.StringDecoder(EmbeddedData.DecodeString);

		public static readonly EmbeddedData.ResourceTables Instance = new EmbeddedData.ResourceTables();

		private ResourceTables() {
			Stream stream = StreamDecompressor.du(Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName()));
			this.Load(stream);
		}

		private void Load(Stream stream) {
			BinaryReader binaryReader = new BinaryReader(stream);
			// Each count is stored XORed with its own constant. Entries are filled from the last
			// index down, so the stream holds each table in reverse order. Float and double values
			// are read unmasked.
			int num = binaryReader.ReadInt32() ^ 2146290229;
			if (num > 0) {
				this.Ints = new int[num];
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

		internal static Array ReadArray(Stream stream) {
			BinaryReader binaryReader = new BinaryReader(stream);
			int num = binaryReader.ReadInt32() ^ 848225909;
			// The type name is read for every array, even though codes 1 and 2 do not use it.
			string typeName = binaryReader.ReadString();
			byte typeCode = binaryReader.ReadByte();
			if (typeCode == 1) {
				byte[] array = new byte[num];
				binaryReader.Read(array, 0, num);
				return array;
			}
			if (typeCode == 2) {
				return binaryReader.ReadChars(num);
			}
			// GetType is called with throwOnError set to true, so an unresolvable type name throws
			// here.
			Array array2 = Array.CreateInstance(Type.GetType(typeName, true), num);
			ResourceTables.FillArray(typeCode, array2, num, binaryReader);
			return array2;
		}

		private static void FillArray(byte typeCode, Array array, int count, BinaryReader reader) {
			for (int i = 0; i < count; i++) {
				object value;
				switch (typeCode) {
				case 3:
					value = reader.ReadBoolean();
					break;
				case 4:
					value = reader.ReadDouble();
					break;
				case 5:
					value = reader.ReadInt16();
					break;
				case 6:
					value = reader.ReadInt32();
					break;
				case 7:
					value = reader.ReadInt64();
					break;
				case 8:
					value = reader.ReadSByte();
					break;
				case 9:
					value = reader.ReadSingle();
					break;
				case 10:
					value = reader.ReadUInt16();
					break;
				case 11:
					value = reader.ReadUInt32();
					break;
				case 12:
					value = reader.ReadUInt64();
					break;
				case 13:
					value = reader.ReadDecimal();
					break;
				default:
					// Any type code outside 3 to 13 aborts the fill. SetValue throws if a value
					// cannot be stored in the array's element type.
					throw new InvalidOperationException();
				}
				array.SetValue(value, i);
			}
		}

		internal int[] Ints;

		internal long[] Longs;

		internal float[] Floats;

		internal double[] Doubles;
	}

	private delegate string StringDecoder();
}
