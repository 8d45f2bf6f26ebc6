/*
 * Builds small MSF/PDB files in memory, writes them to temporary files, reads them with PDBFile or
 * Program.Main, and checks the joined debug log or the InvalidDataException message. Msf lays out
 * the sectors and the stream table, BuildInfo builds a stream 1 that names later streams, and
 * Bytes packs the raw values for both. Each temporary file is deleted in a finally block, and the
 * one test that redirects the console puts it back the same way.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace PDB.Tests {
	// One class, so the tests that redirect the console never run beside another.
	public class PDBFileTests {
		[Fact]
		public void StartPrintsTheLogOrWhyTheFileIsNoPDB() {
			// Main writes to the process-wide console, so the original writers are kept and
			// restored in the finally block.
			TextWriter output = Console.Out, error = Console.Error;
			string good = Save(Msf(Bytes("data"))), bad = Save(Encoding.ASCII.GetBytes("not a pdb"));
			try {
				StringWriter goodOutput = new StringWriter(), badOutput = new StringWriter(), badError = new StringWriter();
				Console.SetOut(goodOutput);
				Assert.Equal(0, Program.Main(new[] { good }));
				Console.SetOut(badOutput);
				Console.SetError(badError);
				Assert.Equal(1, Program.Main(new[] { bad }));
				Assert.StartsWith("Header:", goodOutput.ToString());
				// With streams [empty, "data"] the stream table is 4 + 2*4 + 1*4 = 16 bytes in
				// sector 4, so the data lands in sector 5.
				Assert.Contains("Stream 1 'Data Stream 1' (0x4/4 bytes, sectors 5):", goodOutput.ToString());
				// Nothing is printed for the bad file: its header is rejected before any log line
				// is written.
				Assert.Equal("", badOutput.ToString());
				Assert.Equal("Unexpected file header.", badError.ToString().Trim());
			} finally {
				Console.SetOut(output);
				Console.SetError(error);
				File.Delete(good);
				File.Delete(bad);
			}
		}

		[Fact]
		public void ContainerShowsHeaderSectorsAndStreamTable() {
			// Two more sectors: sector 6 is marked free, sector 7 is allocated but nothing claims it.
			byte[] file = Msf(Bytes("data")).Concat(new byte[1024]).ToArray();
			// The header's sector count sits at 0x28, after the 32-byte magic, sector size and
			// allocation table sector; Msf wrote 6, and 8 covers the two sectors appended here.
			BinaryPrimitives.WriteInt32LittleEndian(file.AsSpan(0x28), 8);
			// Byte 512 is the first byte of the allocation table in sector 1, where a set bit
			// marks a sector free and a zero bit marks it allocated.
			file[512] |= 1 << 6;
			string log = Read(file);
			Assert.Contains("  Sector Size:             0x200/512 bytes\n  Allocation Table Sector: 1\n", log);
			Assert.Contains("  Stream Table Size:       0x10/16 bytes\n  Unk5:                    0\n  Root Sector:             3\n", log);
			// Each sector starts at its number times 512, so sector 5 is at 0xA00.
			Assert.Contains("  0x00000A00 (sector 5): USED\n  0x00000C00 (sector 6): free\n  0x00000E00 (sector 7): USED\n", log);
			Assert.Contains("Root Sector at 0x00000600 (sector 3):\n  Stream Table: Stream -1 'Stream Table' (0x10/16 bytes, sectors 4)\n", log);
			// Sector 7 is listed as unused because it is allocated, yet no stream's sector list
			// contains it.
			Assert.Contains("  Used space:     0x10/16 bytes (0 difference from header)\n  1st Table Size: 2 items\n  2st Table Size: 1 items\n  Stream 1 'Data Stream 1' (0x4/4 bytes, sectors 5)\nUnused Sectors:\n  0x00000E00 (sector 7):\nStream 1 ", log);
		}

		[Fact]
		public void BuildInfoNamesTheStreams() {
			// The build info stream is 4*3 + 16 + 4 + 10 + 4*5 + 8 + 4 = 74 bytes, and its one
			// entry names stream 2.
			string log = Read(Msf(BuildInfo("/LinkInfo"), new byte[0]));
			Assert.Contains("Stream 1 'Build Info' (0x4A/74 bytes, sectors 5):\n  Used space:  0x4A/74 bytes (0 difference from stream table)\n", log);
			Assert.Contains("  Build Index: 5\n  Build UUID:  {01234567-89AB-CDEF-0123-456789ABCDEF}\n", log);
			Assert.Contains("    Name Count:     1 items\n", log);
			Assert.Contains("    Unk7:           0x0/0\n    Stream 2 '/LinkInfo'\nStream 2 '/LinkInfo' (0x0/0 bytes):\n", log);
		}

		[Fact]
		public void TypeInfoShowsHeaderWithStreamNames() {
			// The 56-byte header holds five ints, two shorts and eight ints; the shorts 2 and -1
			// and the int 2 are shown as stream references or raw values.
			string log = Read(Msf(Bytes(0x0131CA0B, 56, 0x1000, 0x1000, 0, (short) 2, (short) -1, 2, 0x3FFFF, 0, 0, 0, 0, 0, 7), Bytes("hash")));
			Assert.Contains("  Used space:         0x38/56 bytes (0 difference from stream table)\n  Unk1:               0x38/56\n", log);
			Assert.Contains("  Extra data size???: 0x0/0 bytes (0 difference from stream table)\n", log);
			Assert.Contains("  Unk5a:              Stream 2 'Data Stream 2'\n  Unk5b:              <-1>\n  Unk6:               Stream 2 'Data Stream 2'\n  Unk7:               0x3FFFF/262143\n", log);
			Assert.Contains("  Unk13:              <7>\nStream 2 ", log);
		}

		[Fact]
		public void TypeInfoDumpEndsAtTheStreamEnd() {
			string log = Read(Msf(Bytes(0x0131CA0B, 56, 0x1000, 0x1001, 20, (short) -1, (short) -1, 4, 0x3FFFF, 0, 0, 0, 0, 0, 0, "ABCDEFGHIJKLMNOPQRST")));
			// The 20 bytes after the 56-byte header fill one full row and four bytes of a second.
			// That row is padded so its text column lines up, and no '<more...>' follows.
			Assert.EndsWith("  Unk13:              <0>\n  0x0038  41 42 43 44  45 46 47 48  49 4A 4B 4C  4D 4E 4F 50  ABCDEFGHIJKLMNOP\n  0x0048  51 52 53 54" + new string(' ', 41) + "QRST            ", log);
		}

		[Fact]
		public void NamesStreamListsNamesAndNamesByOffset() {
			// String block offsets are 0 "", 1 "a.c" and 5 "b.obj"; four slots 5, 0, 1, 5 follow,
			// then the count 2, for 47 bytes in all.
			string log = Read(Msf(BuildInfo("/names"), Bytes(0xEFFEEFFEu, 1, 11, "\0a.c\0b.obj\0", 4, 5, 0, 1, 5, 2)));
			Assert.Contains("  Used space:     0x2F/47 bytes (0 difference from stream table)\n", log);
			Assert.Contains("  Names:\n               0: b.obj\n               1: \n               2: a.c\n               3: b.obj\n", log);
			// Names By Offset shows each distinct offset once, in rising order.
			Assert.Contains("  Names By Offset:\n               0: \n               1: a.c\n               5: b.obj", log);
		}

		[Fact]
		public void EmbeddedSourcesUseNamesAndAreDumpedWhole() {
			byte[] names = Bytes(0xEFFEEFFEu, 1, 11, "\0a.c\0b.obj\0", 2, 1, 5, 2);
			// 4 + 4 + 56 + 16*4 = 128 bytes, matching the declared size. Values 1 and 5 are
			// offsets into the names stream and print as names; 99 is not, so it is shown raw.
			byte[] headerBlock = Bytes(0x0130E21B, 128, new byte[56], 1, 2, 1, 1, 0, 1, 40, 1, 0, 10, 1, 5, 99, 0, 0, 0);
			string log = Read(Msf(BuildInfo("/names", "/src/headerblock", "/src/files/a.c"), names, headerBlock, Bytes(0x3F5162F8u, new string('x', 150))));
			Assert.Contains("  Item Count:     1 items (0 difference from stream table '/src/files/*')\n", log);
			Assert.Contains("  Item:\n    Unk1:           a.c\n", log);
			Assert.Contains("    Unk6:           a.c\n    Unk7:           b.obj\n    Unk8:           <99>\n", log);
			Assert.Contains("  0x0070  63 00 00 00  00 00 00 00  00 00 00 00  00 00 00 00  c...............\nStream 4 '/src/files/a.c'", log);
			// The stream is 4 + 150 = 154 bytes, so the dump runs to its end, and the row at 0x90
			// holds the last 10 bytes.
			Assert.EndsWith("  0x0090  78 78 78 78  78 78 78 78  78 78                     xxxxxxxxxx      ", log);
		}

		[Fact]
		public void OtherStreamsShowTheirFirstBytes() {
			// A 130-byte stream shows eight rows, 128 bytes, then '<more...>'; an empty stream
			// shows '<empty>'.
			string log = Read(Msf(Bytes(new string('y', 130)), new byte[0]));
			Assert.Contains("  0x0070  79 79 79 79  79 79 79 79  79 79 79 79  79 79 79 79  yyyyyyyyyyyyyyyy\n  <more...>\nStream 2 'Data Stream 2' (0x0/0 bytes):\n  <empty>", log);
		}

		[Fact]
		public void MalformedFilesAreRejected() {
			byte[] freeSector = Msf(Bytes("data"));
			// Bit 5 marks sector 5 free, while the stream table gives it to stream 1.
			freeSector[512] |= 1 << 5;
			Assert.Equal("Sector 5 ('Data Stream 1') is already used for 'Free sector'.", Rejected(freeSector));
			byte[] pastLast = Msf(Bytes("data"));
			// The root sector's first entry is the stream table's sector; 99 is past the file's 6
			// sectors.
			BinaryPrimitives.WriteInt32LittleEndian(pastLast.AsSpan(3 * 512), 99);
			Assert.Equal("Sector 99 ('Stream Table') is after the last sector.", Rejected(pastLast));
			// The first four bytes of "data", read little-endian, give the reported stream type.
			Assert.Equal("Invalid stream type '0x61746164' for Stream 2 '/names' (0x4/4 bytes, sectors 6).", Rejected(Msf(BuildInfo("/names"), Bytes("data"))));
			byte[] headerBlock = Bytes(0x0130E21B, 100, new byte[56], 0, 0, 0, 0);
			// The block declares 100 bytes but holds only 4 + 4 + 56 + 4*4 = 80.
			Assert.Equal("Stream size '100' does not match stream length '80' for Stream 2 '/src/headerblock' (0x50/80 bytes, sectors 6)", Rejected(Msf(BuildInfo("/src/headerblock"), headerBlock)));
			// Offset 9 lies past the 5-byte string block.
			Assert.Equal("Invalid name offset 9.", Rejected(Msf(BuildInfo("/names"), Bytes(0xEFFEEFFEu, 1, 5, "\0a.c\0", 1, 9, 1))));
		}

		private static string Rejected(byte[] file) {
			return Assert.Throws<InvalidDataException>(() => Read(file)).Message;
		}

		private static string Read(byte[] file) {
			string path = Save(file);
			try {
				PDBFile pdbFile = new PDBFile(path);
				pdbFile.Read();
				// Lines are joined with '\n' so assertions can match runs of consecutive lines.
				return string.Join("\n", pdbFile.DebugLog);
			} finally {
				// Runs even when Read throws, which Rejected relies on.
				File.Delete(path);
			}
		}

		private static string Save(byte[] file) {
			string path = Path.GetTempFileName();
			File.WriteAllBytes(path, file);
			return path;
		}

		/// <summary>
		/// Ints, shorts and byte arrays as they are stored, strings as one byte a char.
		/// </summary>
		private static byte[] Bytes(params object[] values) {
			MemoryStream stream = new MemoryStream();
			using (BinaryWriter writer = new BinaryWriter(stream, Encoding.Latin1)) {
				foreach (object value in values) {
					// Write(string) would add a length prefix, so strings go in as char arrays,
					// one Latin-1 byte each.
					if (value is string text)
						writer.Write(text.ToCharArray());
					else
						writer.Write((dynamic) value);
				}
			}
			return stream.ToArray();
		}

		/// <summary>
		/// A build info stream whose name table names streams 2, 3, ... in the order given.
		/// </summary>
		private static byte[] BuildInfo(params string[] names) {
			// The magic value, 0x1234, the build index 5 and the GUID as 16 bytes.
			List<object> values = new List<object> { 0x01312E94, 0x1234, 5, Guid.Parse("01234567-89AB-CDEF-0123-456789ABCDEF").ToByteArray() };
			// The name buffer size and the NUL-terminated names, then the count, twice the count,
			// 1, a mask with one bit per name (three names give 7) and 0.
			values.AddRange(new object[] { names.Sum((n) => n.Length + 1), string.Concat(names.Select((n) => n + "\0")), names.Length, names.Length * 2, 1, (1 << names.Length) - 1, 0 });
			// One (buffer offset, stream number) pair per name; "/names" and "/src/headerblock"
			// give (0, 2) and (7, 3).
			for (int i = 0, offset = 0; i < names.Length; offset += names[i].Length + 1, i++)
				values.AddRange(new object[] { offset, i + 2 });
			values.Add(0);
			return Bytes(values.ToArray());
		}

		private static int SectorCount(int length) {
			// Rounds up, so 513 bytes take 2 sectors and an empty stream takes none.
			return (length + 511) / 512;
		}

		/// <summary>
		/// An MSF 7.00 file with 512-byte sectors: the header in sector 0, the allocation table in
		/// sector 1 with its other copy in sector 2 (every sector allocated), the root sector 3, the
		/// stream table from sector 4, then the sectors of each stream. The streams given are
		/// streams 1, 2, ...; stream 0 is empty.
		/// </summary>
		private static byte[] Msf(params byte[][] streams) {
			byte[][] all = new[] { new byte[0] }.Concat(streams).ToArray();
			// The stream count, one size per stream and one sector number per stream sector.
			int tableSize = 4 + 4 * all.Length + 4 * all.Sum((s) => SectorCount(s.Length));
			// The data sectors follow the header, the two allocation table sectors, the root and
			// the stream table's sectors.
			int sector = 4 + SectorCount(tableSize);
			List<object> table = new List<object> { all.Length };
			table.AddRange(all.Select((s) => (object) s.Length));
			foreach (byte[] stream in all)
				table.AddRange(Enumerable.Range(0, SectorCount(stream.Length)).Select((i) => (object) sector++));
			byte[] header = Bytes("Microsoft C/C++ MSF 7.00\r\n\u001ADS\0\0\0", 512, 1, sector, tableSize, 0, 3, 0, 0);
			byte[] root = Bytes(Enumerable.Range(4, SectorCount(tableSize)).Select((s) => (object) s).ToArray());
			// Each block is zero-padded to whole sectors; the two zero sectors form the allocation
			// table with every sector allocated.
			return new[] { header, new byte[1024], root, Bytes(table.ToArray()) }.Concat(streams)
				.SelectMany((s) => s.Concat(new byte[SectorCount(s.Length) * 512 - s.Length])).ToArray();
		}
	}
}
