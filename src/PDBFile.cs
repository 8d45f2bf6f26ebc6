/*
 * Reads a sector-based container file and writes a readable dump of its structure into an
 * in-memory debug log. Read opens the file and parses, in order, the header, the allocation table,
 * the root sector, and the stream table that lists each data stream's length and sectors. Each
 * data stream is then copied from its sectors into memory and decoded by a branch chosen from its
 * name or its leading 32-bit type code. A per-sector list of owner labels is shared by all these
 * steps; claiming a sector twice, or one outside the file, throws InvalidDataException. Stream
 * names and the offset-to-name map are filled in as earlier streams are decoded, so later streams
 * see them only when they come after the streams that define them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace PDB {
	public class PDBFile {
		public readonly string FileName;

		/// <summary>
		/// Lines appended by the parse, in order; each entry is a single line because multi-line
		/// text is split before it is stored.
		/// </summary>
		public IEnumerable<string> DebugLog {
			get {
				return debugLog;
			}
		}
		private List<string> debugLog = new List<string>();

		public PDBFile(string fileName) {
			FileName = fileName;
		}

		public void Read() {
			// The buffered file stream is disposed when parsing ends or throws; whatever was
			// logged before an exception stays in DebugLog.
			using (BufferedStream fs = new BufferedStream(new FileStream(FileName, FileMode.Open, FileAccess.Read)))
				Read(fs);
		}


		private void LogDebugLine(string text) {
			// Splitting on '\n' keeps each log entry to one line, so a formatted stream
			// description with line breaks becomes several entries.
			debugLog.AddRange(text.Split('\n'));
		}

		private void LogDebugLine(string format, params object[] args) {
			debugLog.AddRange(string.Format(format, args).Split('\n'));
		}

		/// <summary>
		/// Dumps everything from the current position up to streamLength, with no separate cap.
		/// </summary>
		private void LogDebugData(string indent, BinaryReader reader, int streamLength) {
			LogDebugData(indent, reader, streamLength, streamLength);
		}

		private void LogDebugData(string indent, BinaryReader reader, int streamLength, int maxLength) {
			// The dump covers at most maxLength bytes and no more than what remains after the
			// current position.
			long streamLengthMax = Math.Min(maxLength, streamLength - reader.BaseStream.Position);
			// Each row covers 16 bytes, and the last row may be shorter. The hex column is padded
			// to 51 characters: 16 bytes make 32 digits, plus 15 joining spaces, plus 4 extra
			// spaces after every fourth byte.
			for (int position = 0; position < streamLengthMax; position += 16) {
				long offset = reader.BaseStream.Position;
				byte[] data = reader.ReadBytes((int) Math.Min(16, streamLengthMax - position));
				// The text column shows bytes below 32 as '.' and casts every other byte straight
				// to a char.
				LogDebugLine("{0}0x{1:X4}  {2,-51} {3,-16}", indent, offset, string.Join(" ", data.Select((b, i) => b.ToString("X2") + (i % 4 == 3 ? " " : ""))), string.Join("", data.Select((b) => b >= 32 ? (char) b : '.')));
			}
			// The reader stops short of streamLength only when maxLength cut the dump off, and
			// this marker shows that case.
			if (reader.BaseStream.Position < streamLength)
				LogDebugLine("{0}<more...>", indent);
		}

		/// <summary>
		/// Each step below depends on the previous one: the header supplies the sector geometry,
		/// the allocation table and root sector locate the stream table, and the stream table gives
		/// every later stream its sectors.
		/// </summary>
		private void Read(Stream pdbStream) {
			using (BinaryReader pdbReader = new BinaryReader(pdbStream, Encoding.ASCII)) {
				PDBHeader header = ReadPDBHeader(pdbReader);

				// Pre-filled with nulls, one per sector, so MarkSectorUsed can index any valid
				// sector; null means no owner has been recorded yet.
				List<string> sectorsUsed = new List<string>(new string[header.SectorCount]);
				LogDebugLine("Header:");
				LogDebugLine("  Sector Size:             0x{0:X}/{0} bytes", header.SectorSize);
				LogDebugLine("  Allocation Table Sector: {0:N0}", header.AllocationTableSector);
				// Compares the byte count implied by the header with the real file length; a
				// positive difference means the header claims more bytes than the file holds.
				LogDebugLine("  Sector Count:            {0:N0} ({1:N0} bytes, file is {2:N0} bytes, {3:N0} difference)", header.SectorCount, header.SectorSize * header.SectorCount, pdbReader.BaseStream.Length, (header.SectorSize * header.SectorCount) - pdbReader.BaseStream.Length);
				LogDebugLine("  Stream Table Size:       0x{0:X}/{0} bytes", header.StreamTableSize);
				LogDebugLine("  Unk5:                    {0:N0}", header.Unk5);
				LogDebugLine("  Root Sector:             {0:N0}", header.RootSector);
				LogDebugLine("  Unk7:                    {0:N0}", header.Unk7);
				LogDebugLine("  Unk8:                    {0:N0}", header.Unk8);
				MarkSectorUsed(sectorsUsed, 0, "Header");

				IList<bool> sectorsAllocated = ReadPDBAllocationTable(pdbReader, sectorsUsed, header);
				LogDebugLine("Allocation Table (using table {0}):", header.AllocationTableSector);
				for (int i = 0; i < header.SectorCount; i++) {
					LogDebugLine("  {0}: {1}", FormatSector(i, header), sectorsAllocated[i] ? "USED" : "free");
				}
				// Free sectors are claimed too, so the later "Unused Sectors" list holds only
				// sectors that are allocated but owned by nothing.
				foreach (int freeSector in sectorsAllocated.Select((s, i) => i).Where((i) => !sectorsAllocated[i]))
					MarkSectorUsed(sectorsUsed, freeSector, "Free sector");

				PDBStream pdbStreamTableStream = ReadPDBRootSector(pdbReader, sectorsUsed, header);
				LogDebugLine("Root Sector at {0}:", FormatSector(header.RootSector, header));
				LogDebugLine("  Stream Table: {0}", FormatPDBStream(pdbStreamTableStream));

				// Reading the stream table also claims the sectors of every data stream it keeps,
				// so this must run before the check for unclaimed sectors.
				PDBStreams streamTable = ReadPDBStreamTable(pdbStreamTableStream, pdbReader, sectorsUsed, header);
				LogDebugLine(FormatPDBStream(pdbStreamTableStream));
				LogDebugLine("  Used space:     0x{0:X}/{0} bytes ({1} difference from header)", streamTable.TotalTableSize, streamTable.TotalTableSize - header.StreamTableSize);
				LogDebugLine("  1st Table Size: {0:N0} items", streamTable.FirstTableSize);
				LogDebugLine("  2st Table Size: {0:N0} items", streamTable.SecondTableSize);
				foreach (PDBStream stream in streamTable.Streams) {
					LogDebugLine("  {0}", FormatPDBStream(stream));
				}

				// Any null left at this point is a sector that no parsing step claimed.
				if (sectorsUsed.Any((s) => s == null)) {
					LogDebugLine("Unused Sectors:");
					foreach (int sector in sectorsUsed.Select((s, i) => i).Where((i) => sectorsUsed[i] == null)) {
						LogDebugLine("  {0}:", FormatSector(sector, header));
					}
				}

				// Starts empty and is replaced when the "/names" stream is decoded, so header
				// block items decoded before that stream show raw numbers in angle brackets.
				IDictionary<int, string> names = new Dictionary<int, string>();

				foreach (PDBStream stream in streamTable.Streams) {
					LogDebugLine("{0}:", FormatPDBStream(stream));

					if (stream.Length == 0) {
						LogDebugLine("  <empty>");
						continue;
					}

					// The stream is rebuilt in memory from whole sectors, so its buffer can be
					// longer than stream.Length; later dumps pass stream.Length as the limit.
					using (BinaryReader streamReader = new BinaryReader(stream.GetStream(this, pdbStream, header))) {
						uint streamType = streamReader.ReadUInt32();
						// Names starting with "/" exist only after the build info stream has
						// renamed the streams, so streams that come earlier are chosen by their
						// hex type code.
						string streamTypeName = stream.Name.StartsWith("/") ? stream.Name : streamType.ToString("X8");

						if (streamTypeName == "01312E94") {
							PDBStreamBuildInfo buildInfoStream = ReadBuildInfoStream(streamReader);
							stream.Name = "Build Info";
							LogDebugLine("{0}:", FormatPDBStream(stream));
							LogDebugLine("  Used space:  0x{0:X}/{0} bytes ({1} difference from stream table)", streamReader.BaseStream.Position, streamReader.BaseStream.Position - stream.Length);
							LogDebugLine("  Build Unk1:  0x{0:X}/{0}", buildInfoStream.Unk1);
							LogDebugLine("  Build Index: {0:N0}", buildInfoStream.BuildIndex);
							// Prints bytes 3 to 0, then 5 and 4, then 7 and 6 reversed, and bytes
							// 8 to 15 in order.
							LogDebugLine("  Build UUID:  {{{3}{2}{1}{0}-{5}{4}-{7}{6}-{8}{9}-{10}{11}{12}{13}{14}{15}}}", buildInfoStream.BuildUUID.Select((b) => b.ToString("X2")).ToArray());
							LogDebugLine("  Stream Name Table:");
							LogDebugLine("    Name Data Size: 0x{0:X}/{0} bytes", buildInfoStream.Table.NameDataSize);
							LogDebugLine("    Name Count:     {0} items", buildInfoStream.Table.NameCount);
							LogDebugLine("    Unk3:           0x{0:X}/{0}", buildInfoStream.Table.Unk3);
							LogDebugLine("    Unk5 Count:     {0} items", buildInfoStream.Table.Unk5Count);
							LogDebugLine("    Unk5:           {0}", string.Join(" ", buildInfoStream.Table.Unk5.Select((i) => string.Format("0x{0:X}/{0}", i))));
							LogDebugLine("    Unk6:           0x{0:X}/{0}", buildInfoStream.Table.Unk6);
							LogDebugLine("    Unk7:           0x{0:X}/{0}", buildInfoStream.Table.Unk7);
							foreach (PDBStreamBuildInfoTableEntry entry in buildInfoStream.Table.Names.OrderBy((e) => e.Stream)) {
								// First throws if an entry names a stream index that is missing
								// from the table, for example an index that was marked -1 or
								// removed. Renaming the shared object here changes how the stream
								// is described and which branch is chosen when its turn comes.
								PDBStream entryStream = streamTable.Streams.First((s) => s.Index == entry.Stream);
								entryStream.Name = entry.Name;
								LogDebugLine("    {0}", FormatPDBStreamShort(entryStream));
							}

						} else if (streamTypeName == "0131CA0B") {
							PDBUnkStream2 unkStream = ReadUnkStream2(streamReader);
							LogDebugLine("  Used space:         0x{0:X}/{0} bytes ({1} difference from stream table)", streamReader.BaseStream.Position, streamReader.BaseStream.Position - stream.Length);
							LogDebugLine("  Unk1:               0x{0:X}/{0}", unkStream.Unk1);
							LogDebugLine("  Unk2:               0x{0:X}/{0}", unkStream.Unk2);
							LogDebugLine("  Unk3:               0x{0:X}/{0}", unkStream.Unk3);
							// 56 is the number of bytes consumed so far: 4 for the type code, 16
							// for Unk1 to Unk4, 4 for the two shorts and 32 for Unk6 to Unk13.
							LogDebugLine("  Extra data size???: 0x{0:X}/{0} bytes ({1} difference from stream table)", unkStream.Unk4, unkStream.Unk4 + 56 - stream.Length);
							LogDebugLine("  Unk5a:              {0}", FormatPDBStreamIndex(streamTable, unkStream.Unk5a));
							LogDebugLine("  Unk5b:              {0}", FormatPDBStreamIndex(streamTable, unkStream.Unk5b));
							LogDebugLine("  Unk6:               {0}", FormatPDBStreamIndex(streamTable, unkStream.Unk6));
							LogDebugLine("  Unk7:               0x{0:X}/{0}", unkStream.Unk7);
							LogDebugLine("  Unk8:               0x{0:X}/{0}", unkStream.Unk8);
							LogDebugLine("  Unk9:               0x{0:X}/{0}", unkStream.Unk9);
							LogDebugLine("  Unk10:              0x{0:X}/{0}", unkStream.Unk10);
							LogDebugLine("  Unk11:              0x{0:X}/{0}", unkStream.Unk11);
							LogDebugLine("  Unk12:              0x{0:X}/{0}", unkStream.Unk12);
							LogDebugLine("  Unk13:              {0}", FormatPDBStreamIndex(streamTable, unkStream.Unk13));
							// Dumps at most 128 bytes, starting right after the parsed fields.
							LogDebugData("  ", streamReader, stream.Length, 128);

						} else if (streamTypeName == "/names") {
							if (streamType != 0xEFFEEFFEu)
								throw new InvalidDataException(string.Format("Invalid stream type '0x{0:X8}' for {1}.", streamType, FormatPDBStream(stream)));
							PDBNamesStream namesStream = ReadNamesStream(streamReader);
							// From here on, header block items look up their numbers as byte
							// offsets into the names data.
							names = namesStream.NamesByOffset;
							LogDebugLine("  Used space:     0x{0:X}/{0} bytes ({1} difference from stream table)", streamReader.BaseStream.Position, streamReader.BaseStream.Position - stream.Length);
							LogDebugLine("  Unk1:           0x{0:X}/{0}", namesStream.Unk1);
							LogDebugLine("  Name Data Size: 0x{0:X}/{0}", namesStream.NameDataSize);
							LogDebugLine("  Name Count:     0x{0:X}/{0}", namesStream.NameCount);
							LogDebugLine("  Unk6:           0x{0:X}/{0}", namesStream.Unk6);
							LogDebugLine("  Names:");
							foreach (var name in namesStream.Names.Select((n, i) => new { Name = n, Index = i }))
								LogDebugLine("            {0,4}: {1}", name.Index, name.Name);
							LogDebugLine("  Names By Offset:");
							foreach (int offset in namesStream.NamesByOffset.Keys.OrderBy((o) => o))
								LogDebugLine("            {0,4}: {1}", offset, namesStream.NamesByOffset[offset]);

						} else if (streamTypeName == "/src/headerblock") {
							if (streamType != 0x0130E21Bu)
								throw new InvalidDataException(string.Format("Invalid stream type '0x{0:X8}' for {1}.", streamType, FormatPDBStream(stream)));
							PDBHeaderBlockStream headerBlock = ReadHeaderBlockStream(streamReader);
							if (headerBlock.StreamSize != stream.Length)
								throw new InvalidDataException(string.Format("Stream size '{0}' does not match stream length '{1}' for {2}", headerBlock.StreamSize, stream.Length, FormatPDBStream(stream)));
							LogDebugLine("  Used space:     0x{0:X}/{0} bytes ({1} difference from stream table)", streamReader.BaseStream.Position, streamReader.BaseStream.Position - stream.Length);
							LogDebugLine("  Stream Size:    0x{0:X}/{0} bytes", headerBlock.StreamSize);
							LogDebugLine("  Unk2:           0x{0:X}/{0}", headerBlock.Unk2);
							LogDebugLine("  Unk3:           0x{0:X}/{0}", headerBlock.Unk3);
							LogDebugLine("  Unk4:           0x{0:X}/{0}", headerBlock.Unk4);
							LogDebugLine("  Unk5:           0x{0:X}/{0}", headerBlock.Unk5);
							LogDebugLine("  Unk6:           0x{0:X}/{0}", headerBlock.Unk6);
							LogDebugLine("  Unk7:           0x{0:X}/{0}", headerBlock.Unk7);
							LogDebugLine("  Unk8:           0x{0:X}/{0}", headerBlock.Unk8);
							LogDebugLine("  Unk9:           0x{0:X}/{0}", headerBlock.Unk9);
							LogDebugLine("  Unk10:          0x{0:X}/{0}", headerBlock.Unk10);
							LogDebugLine("  Unk11:          0x{0:X}/{0}", headerBlock.Unk11);
							LogDebugLine("  Unk12:          0x{0:X}/{0}", headerBlock.Unk12);
							LogDebugLine("  Unk13:          0x{0:X}/{0}", headerBlock.Unk13);
							LogDebugLine("  Unk14:          0x{0:X}/{0}", headerBlock.Unk14);
							LogDebugLine("  Unk15:          0x{0:X}/{0}", headerBlock.Unk15);
							// The difference is zero when the item count equals the number of
							// streams whose names start with "/src/files/".
							LogDebugLine("  Item Count:     {0} items ({1} difference from stream table '/src/files/*')", headerBlock.ItemCount, headerBlock.ItemCount - streamTable.Streams.Count((s) => s.Name.StartsWith("/src/files/")));
							LogDebugLine("  Unk17:          0x{0:X}/{0}", headerBlock.Unk17);
							LogDebugLine("  Unk19 Count:    {0} items", headerBlock.Unk19Count);
							LogDebugLine("  Unk19:          {0}", string.Join(" ", headerBlock.Unk19.Select((i) => string.Format("0x{0:X}/{0}", i))));
							LogDebugLine("  Unk20:          0x{0:X}/{0}", headerBlock.Unk20);
							foreach (PDBHeaderBlockStreamItem item in headerBlock.Items) {
								LogDebugLine("  Item:");
								LogDebugLine("    Unk1:           {0}", FormatPDBNamedItem(names, item.Unk1));
								LogDebugLine("    Unk2:           0x{0:X}/{0}", item.Unk2);
								LogDebugLine("    Unk3:           0x{0:X}/{0}", item.Unk3);
								LogDebugLine("    Unk4:           0x{0:X}/{0}", item.Unk4);
								LogDebugLine("    Unk5:           0x{0:X}/{0}", item.Unk5);
								LogDebugLine("    Unk6:           {0}", FormatPDBNamedItem(names, item.Unk6));
								LogDebugLine("    Unk7:           {0}", FormatPDBNamedItem(names, item.Unk7));
								LogDebugLine("    Unk8:           {0}", FormatPDBNamedItem(names, item.Unk8));
								LogDebugLine("    Unk9:           0x{0:X}/{0}", item.Unk9);
								LogDebugLine("    Unk10:          0x{0:X}/{0}", item.Unk10);
								LogDebugLine("    Unk11:          0x{0:X}/{0}", item.Unk11);
							}
							// Rewinds so the dump includes the type code and all parsed fields,
							// not just what follows them.
							streamReader.BaseStream.Position = 0;
							LogDebugData("  ", streamReader, stream.Length);

						} else if (streamTypeName.StartsWith("/src/files/")) {
							if (streamType != 0x3F5162F8u)
								throw new InvalidDataException(string.Format("Invalid stream type '0x{0:X8}' for {1}.", streamType, FormatPDBStream(stream)));
							streamReader.BaseStream.Position = 0;
							LogDebugData("  ", streamReader, stream.Length);

						} else {
							streamReader.BaseStream.Position = 0;
							LogDebugData("  ", streamReader, stream.Length, 128);
						}
					}
				}
			}
		}

		/// <summary>
		/// Integer division, so every offset inside a sector maps to that sector; with 4096-byte
		/// sectors, offset 5000 maps to sector 1.
		/// </summary>
		private int GetSectorFromOffset(int offset, PDBHeader header) {
			return offset / header.SectorSize;
		}

		/// <summary>
		/// Rounds up: 5000 bytes with 4096-byte sectors needs 2 sectors, and 0 bytes needs none.
		/// </summary>
		private int GetSectorCountFromLength(int length, PDBHeader header) {
			return (length + header.SectorSize - 1) / header.SectorSize;
		}

		private int GetOffsetFromSector(int block, PDBHeader header) {
			return block * header.SectorSize;
		}

		/// <summary>
		/// Enforces single ownership: the sector must lie in 0..Count-1 and must not be claimed
		/// yet, and the error names both the old and the new owner.
		/// </summary>
		private void MarkSectorUsed(IList<string> sectorsUsed, int sector, string reason) {
			if (sector < 0)
				throw new InvalidDataException(string.Format("Sector {0} ('{1}') is before the first sector.", sector, reason));
			if (sector >= sectorsUsed.Count)
				throw new InvalidDataException(string.Format("Sector {0} ('{1}') is after the last sector.", sector, reason));
			if (sectorsUsed[sector] != null)
				throw new InvalidDataException(string.Format("Sector {0} ('{1}') is already used for '{2}'.", sector, reason, sectorsUsed[sector]));
			sectorsUsed[sector] = reason;
		}

		/// <summary>
		/// Copies whole sectors, in list order, into one buffer rewound to 0, so a stream spread
		/// over scattered sectors reads as one contiguous stream.
		/// </summary>
		private Stream GetMemoryStream(Stream baseStream, IEnumerable<int> sectors, PDBHeader header) {
			MemoryStream memoryStream = new MemoryStream(sectors.Count() * header.SectorSize);
			byte[] sectorData = new byte[header.SectorSize];
			foreach (int sector in sectors) {
				baseStream.Seek(GetOffsetFromSector(sector, header), SeekOrigin.Begin);
				baseStream.Read(sectorData, 0, header.SectorSize);
				memoryStream.Write(sectorData, 0, header.SectorSize);
			}
			memoryStream.Seek(0, SeekOrigin.Begin);
			return memoryStream;
		}

		private string FormatSector(int sector, PDBHeader header) {
			return string.Format("0x{0:X8} (sector {1:N0})", GetOffsetFromSector(sector, header), sector);
		}

		private string FormatPDBStream(PDBStream stream) {
			if (stream == null)
				return "<none>";
			if (stream.Length == 0)
				return string.Format("Stream {0:N0} '{1}' (0x{2:X}/{2} bytes)", stream.Index, stream.Name, stream.Length);
			// Empty streams have no sector list, which is why the format above leaves sectors out
			// for them.
			return string.Format("Stream {0:N0} '{1}' (0x{2:X}/{2} bytes, sectors {3})", stream.Index, stream.Name, stream.Length, string.Join(" ", stream.Sectors.Select((s) => s.ToString("D0"))));
		}

		private string FormatPDBStreamShort(PDBStream stream) {
			if (stream == null)
				return "<none>";
			return string.Format("Stream {0:N0} '{1}'", stream.Index, stream.Name);
		}

		/// <summary>
		/// Falls back to "&lt;index&gt;" when no kept stream has that index, for example a value
		/// that was never a stream number.
		/// </summary>
		private string FormatPDBStreamIndex(PDBStreams streamTable, int index) {
			PDBStream stream = streamTable.Streams.FirstOrDefault((s) => s.Index == index);
			if (stream == null)
				return string.Format("<{0}>", index);
			return FormatPDBStreamShort(stream);
		}

		/// <summary>
		/// Rejects a negative count or one larger than the bytes left, before any bytes are read.
		/// </summary>
		private static byte[] ReadBlock(BinaryReader reader, int count) {
			if (count < 0 || count > reader.BaseStream.Length - reader.BaseStream.Position)
				throw new InvalidDataException(string.Format("Invalid data size {0}.", count));
			return reader.ReadBytes(count);
		}

		/// <summary>
		/// Returns the text from offset up to the next NUL; for "ab\0cd\0", offset 3 gives "cd". An
		/// offset outside the data, or one with no NUL after it, throws.
		/// </summary>
		private static string ReadNameAt(string namesChars, int offset) {
			int end = offset >= 0 && offset < namesChars.Length ? namesChars.IndexOf('\0', offset) : -1;
			if (end < 0)
				throw new InvalidDataException(string.Format("Invalid name offset {0}.", offset));
			return namesChars.Substring(offset, end - offset);
		}

		private string FormatPDBNamedItem(IDictionary<int, string> names, int item) {
			if (!names.ContainsKey(item))
				return string.Format("<{0}>", item);
			return names[item];
		}

		/// <summary>
		/// Fields come straight from the eight 32-bit integers that follow the 32-byte signature,
		/// in declaration order.
		/// </summary>
		private class PDBHeader {
			public int SectorSize;
			public int AllocationTableSector;
			public int SectorCount;
			public int StreamTableSize;
			public int Unk5;
			public int RootSector;
			public int Unk7;
			public int Unk8;
		}
		private PDBHeader ReadPDBHeader(BinaryReader reader) {
			PDBHeader header = new PDBHeader();

			// The first 32 bytes are compared, as uppercase hex, against a fixed signature.
			if (string.Join("", reader.ReadBytes(0x20).Select((b) => b.ToString("X2"))) != "4D6963726F736F667420432F432B2B204D534620372E30300D0A1A4453000000")
				throw new InvalidDataException("Unexpected file header.");

			header.SectorSize = reader.ReadInt32();
			header.AllocationTableSector = reader.ReadInt32();
			header.SectorCount = reader.ReadInt32();
			header.StreamTableSize = reader.ReadInt32();
			header.Unk5 = reader.ReadInt32();
			header.RootSector = reader.ReadInt32();
			header.Unk7 = reader.ReadInt32();
			header.Unk8 = reader.ReadInt32();

			// The sector size must be positive and no larger than the file. The sector count may
			// not exceed the file length divided by the sector size, rounded up.
			if (header.SectorSize <= 0 || header.SectorSize > reader.BaseStream.Length)
				throw new InvalidDataException(string.Format("Invalid sector size {0}.", header.SectorSize));
			if (header.SectorCount < 0 || header.SectorCount > (reader.BaseStream.Length + header.SectorSize - 1) / header.SectorSize)
				throw new InvalidDataException(string.Format("Invalid sector count {0}.", header.SectorCount));

			// Technically reading full sector size but padded zeroes after 0x20 bytes
			reader.BaseStream.Position = 0;
			reader.ReadBytes(header.SectorSize);

			return header;
		}

		/// <summary>
		/// A set bit marks a free sector and a clear bit an allocated one, so the list holds true
		/// for sectors in use.
		/// </summary>
		private IList<bool> ReadPDBAllocationTable(BinaryReader reader, IList<string> sectorsUsed, PDBHeader header) {
			// Allocation table is split into 2 copies
			byte[] sectorData = new byte[0];
			List<bool> sectorsAllocated = new List<bool>(header.SectorCount);
			for (int i = 0; i < header.SectorCount; i++) {
				// One table sector holds SectorSize*8 bits, so a new sector is loaded at i = 0 and
				// again at each multiple of that; with 4096-byte sectors that is every 32768
				// sectors.
				if (i % (header.SectorSize * 8) == 0) {
					reader.BaseStream.Seek(GetOffsetFromSector(header.AllocationTableSector + (i / 8), header), SeekOrigin.Begin);
					sectorData = reader.ReadBytes(header.SectorSize);
					MarkSectorUsed(sectorsUsed, header.AllocationTableSector + (i / 8), "Allocation Table");
					// Claims the other copy's sector too: with table sector 1 it claims sector 2,
					// and with table sector 2 it claims sector 1.
					MarkSectorUsed(sectorsUsed, 3 - header.AllocationTableSector + (i / 8), "UNUSED Allocation Table");
				}
				// For 4096-byte sectors and i = 40000, this gives byte (40000/8) % 4096 = 904 and
				// bit 0.
				int byteIndex = (i / 8) % header.SectorSize;
				int bitIndex = i % 8;
				sectorsAllocated.Add((sectorData[byteIndex] & (1 << bitIndex)) == 0);
			}

			// Mark second half of both copies as unused
			foreach (int i in Enumerable.Range(((header.SectorCount / (header.SectorSize * 8)) + 1) * 2, ((header.SectorCount / header.SectorSize) - (header.SectorCount / (header.SectorSize * 8))) * 2).Select(s => (s / 2 * header.SectorSize) + (s % 2) + 1))
				MarkSectorUsed(sectorsUsed, i, "UNUSED Allocation Table");

			return sectorsAllocated;
		}

		private PDBStream ReadPDBRootSector(BinaryReader reader, IList<string> sectorsUsed, PDBHeader header) {
			// Root Sector is the startpoint of the map.
			List<int> sectors = new List<int>();
			// The root sector holds one 32-bit sector number for each sector of the stream table.
			reader.BaseStream.Seek(GetOffsetFromSector(header.RootSector, header), SeekOrigin.Begin);
			MarkSectorUsed(sectorsUsed, header.RootSector, "Root Sector");
			// The stream size isn't included (rounded to nearest full block).
			for (int i = 0; i < GetSectorCountFromLength(header.StreamTableSize, header); i++) {
				int sector = reader.ReadInt32();
				sectors.Add(sector);
				MarkSectorUsed(sectorsUsed, sector, "Stream Table");
			}
			// Index -1 keeps this pseudo-stream apart from the data streams, whose indexes start
			// at 0.
			return new PDBStream() {
				Index = -1,
				Name = "Stream Table",
				// Does not include unused sectors.
				Length = header.StreamTableSize,
				Sectors = sectors
			};
		}

		private class PDBStreams {
			public int FirstTableSize;
			public int SecondTableSize;
			public int TotalTableSize;
			public IEnumerable<PDBStream> Streams;
		}
		private class PDBStream {
			public int Index;
			public string Name;
			public int Length;
			public IEnumerable<int> Sectors;

			/// <summary>
			/// The caller passes the owning file, and the sector reading is done by that file's
			/// GetMemoryStream.
			/// </summary>
			public Stream GetStream(PDBFile pdbFile, Stream pdbStream, PDBHeader header) {
				return pdbFile.GetMemoryStream(pdbStream, Sectors, header);
			}
		}
		/// <summary>
		/// The layout is read as a count, then one size per stream, then the sector lists of the
		/// kept streams back to back in the same order.
		/// </summary>
		private PDBStreams ReadPDBStreamTable(PDBStream stream, BinaryReader reader, IList<string> sectorsUsed, PDBHeader header) {
			PDBStreams streams = new PDBStreams();

			List<PDBStream> dataStreams = new List<PDBStream>();
			using (BinaryReader streamReader = new BinaryReader(stream.GetStream(this, reader.BaseStream, header))) {
				streams.FirstTableSize = streamReader.ReadInt32();

				for (int i = 0; i < streams.FirstTableSize; i++) {
					int size = streamReader.ReadInt32();
					if (size == -1)
						// Unused stream
						continue;
					// Keeps the table position i as Index even when earlier entries were skipped,
					// so indexes can have gaps.
					dataStreams.Add(new PDBStream() {
						Index = i,
						Name = "Data Stream " + i,
						Length = size
					});
				}

				// Second table determines how stream's are spread among the file
				foreach (PDBStream dataStream in dataStreams) {
					List<int> sectors = new List<int>();
					// A zero-length stream reads no sector numbers.
					for (int j = 0; j < GetSectorCountFromLength(dataStream.Length, header); j++)
						sectors.Add(streamReader.ReadInt32());
					dataStream.Sectors = sectors;
				}

				// Taken before the removal below, so the first kept stream's sectors still count
				// here.
				streams.SecondTableSize = dataStreams.Sum((s) => s.Sectors.Count());
				// Drops the first kept stream, so it is neither returned nor has its sectors
				// claimed.
				dataStreams.RemoveAt(0);

				foreach (PDBStream dataStream in dataStreams)
					foreach (int sector in dataStream.Sectors)
						MarkSectorUsed(sectorsUsed, sector, dataStream.Name);

				// Bytes of the stream table actually consumed, compared later with the size given
				// in the header.
				streams.TotalTableSize = (int) streamReader.BaseStream.Position;
			}

			streams.Streams = dataStreams;
			return streams;
		}

		private class PDBStreamBuildInfo {
			public int Unk1;
			public int BuildIndex;
			public byte[] BuildUUID;
			public PDBStreamBuildInfoTable Table;
		}
		private class PDBStreamBuildInfoTable {
			public int NameDataSize;
			public int NameCount;
			public int Unk3;
			public int Unk5Count;
			public IEnumerable<int> Unk5;
			public int Unk6;
			public IEnumerable<PDBStreamBuildInfoTableEntry> Names;
			public int Unk7;
		}
		private class PDBStreamBuildInfoTableEntry {
			public string Name;
			public int Stream;
		}
		/// <summary>
		/// Object initializers run in written order, so the fields are read in stream order and the
		/// name table comes last.
		/// </summary>
		private PDBStreamBuildInfo ReadBuildInfoStream(BinaryReader reader) {
			return new PDBStreamBuildInfo() {
				Unk1 = reader.ReadInt32(),
				BuildIndex = reader.ReadInt32(),
				BuildUUID = reader.ReadBytes(0x10),
				Table = ReadBuildInfoStreamTable(reader)
			};
		}
		private PDBStreamBuildInfoTable ReadBuildInfoStreamTable(BinaryReader reader) {
			PDBStreamBuildInfoTable table = new PDBStreamBuildInfoTable();
			table.NameDataSize = reader.ReadInt32();
			// Each byte becomes one char, so name offsets in the entries are byte offsets into
			// this string.
			string namesChars = new string(ReadBlock(reader, table.NameDataSize).Select((b) => (char) b).ToArray());
			table.NameCount = reader.ReadInt32();
			table.Unk3 = reader.ReadInt32();
			table.Unk5Count = reader.ReadInt32();
			// ToArray forces the reads to happen now; a deferred sequence would read later, from
			// the wrong position.
			table.Unk5 = Enumerable.Range(0, table.Unk5Count).Select((i) => reader.ReadInt32()).ToArray();
			table.Unk6 = reader.ReadInt32();

			List<PDBStreamBuildInfoTableEntry> names = new List<PDBStreamBuildInfoTableEntry>();
			for (int i = 0; i < table.NameCount; i++) {
				PDBStreamBuildInfoTableEntry entry = new PDBStreamBuildInfoTableEntry();
				// Each entry is two integers, an offset into the name data and a stream index,
				// read in that order.
				int offset = reader.ReadInt32();
				entry.Stream = reader.ReadInt32();
				entry.Name = ReadNameAt(namesChars, offset);
				names.Add(entry);
			}
			table.Names = names;

			table.Unk7 = reader.ReadInt32();

			return table;
		}

		private class PDBUnkStream2 {
			public int Unk1;
			public int Unk2;
			public int Unk3;
			public int Unk4;
			public short Unk5a;
			public short Unk5b;
			public int Unk6;
			public int Unk7;
			public int Unk8;
			public int Unk9;
			public int Unk10;
			public int Unk11;
			public int Unk12;
			public int Unk13;
		}
		/// <summary>
		/// The reads total 52 bytes: thirteen 32-bit integers and two 16-bit ones.
		/// </summary>
		private PDBUnkStream2 ReadUnkStream2(BinaryReader reader) {
			return new PDBUnkStream2() {
				Unk1 = reader.ReadInt32(),
				Unk2 = reader.ReadInt32(),
				Unk3 = reader.ReadInt32(),
				Unk4 = reader.ReadInt32(),
				Unk5a = reader.ReadInt16(),
				Unk5b = reader.ReadInt16(),
				Unk6 = reader.ReadInt32(),
				Unk7 = reader.ReadInt32(),
				Unk8 = reader.ReadInt32(),
				Unk9 = reader.ReadInt32(),
				Unk10 = reader.ReadInt32(),
				Unk11 = reader.ReadInt32(),
				Unk12 = reader.ReadInt32(),
				Unk13 = reader.ReadInt32()
			};
		}

		private class PDBNamesStream {
			public int Unk1;
			public int NameDataSize;
			public int NameCount;
			public int Unk6;
			public IEnumerable<string> Names;
			public IDictionary<int, string> NamesByOffset;
		}
		private PDBNamesStream ReadNamesStream(BinaryReader reader) {
			PDBNamesStream stream = new PDBNamesStream();
			stream.Unk1 = reader.ReadInt32();
			stream.NameDataSize = reader.ReadInt32();
			string namesChars = new string(ReadBlock(reader, stream.NameDataSize).Select((b) => (char) b).ToArray());
			stream.NameCount = reader.ReadInt32();
			List<int> nameOffsets = new List<int>();
			// Offsets are all read first because the Unk6 field follows them; names are resolved
			// only after that.
			foreach (int i in Enumerable.Range(0, stream.NameCount)) {
				nameOffsets.Add(reader.ReadInt32());
			}
			stream.Unk6 = reader.ReadInt32();

			List<string> names = new List<string>();
			IDictionary<int, string> namesByOffset = new Dictionary<int, string>();
			foreach (int offset in nameOffsets) {
				string name = ReadNameAt(namesChars, offset);
				names.Add(name);
				// Names keeps every entry in read order, while the map keeps only the first name
				// seen for a repeated offset.
				if (!namesByOffset.ContainsKey(offset))
					namesByOffset.Add(offset, name);
			}
			stream.Names = names;
			stream.NamesByOffset = namesByOffset;

			return stream;
		}

		private class PDBHeaderBlockStream {
			public int StreamSize;
			public int Unk2;
			public int Unk3;
			public int Unk4;
			public int Unk5;
			public int Unk6;
			public int Unk7;
			public int Unk8;
			public int Unk9;
			public int Unk10;
			public int Unk11;
			public int Unk12;
			public int Unk13;
			public int Unk14;
			public int Unk15;
			public int ItemCount;
			public int Unk17;
			public int Unk19Count;
			public IEnumerable<int> Unk19;
			public int Unk20;
			public IEnumerable<PDBHeaderBlockStreamItem> Items;
		}
		private class PDBHeaderBlockStreamItem {
			public int Unk1;
			public int Unk2;
			public int Unk3;
			public int Unk4;
			public int Unk5;
			public int Unk6;
			public int Unk7;
			public int Unk8;
			public int Unk9;
			public int Unk10;
			public int Unk11;
		}
		/// <summary>
		/// A fixed header of 18 integers, then Unk19Count integers, then Unk20, then ItemCount
		/// items of 11 integers each, which is 44 bytes per item.
		/// </summary>
		private PDBHeaderBlockStream ReadHeaderBlockStream(BinaryReader reader) {
			PDBHeaderBlockStream stream = new PDBHeaderBlockStream();
			stream.StreamSize = reader.ReadInt32();
			stream.Unk2 = reader.ReadInt32();
			stream.Unk3 = reader.ReadInt32();
			stream.Unk4 = reader.ReadInt32();
			stream.Unk5 = reader.ReadInt32();
			stream.Unk6 = reader.ReadInt32();
			stream.Unk7 = reader.ReadInt32();
			stream.Unk8 = reader.ReadInt32();
			stream.Unk9 = reader.ReadInt32();
			stream.Unk10 = reader.ReadInt32();
			stream.Unk11 = reader.ReadInt32();
			stream.Unk12 = reader.ReadInt32();
			stream.Unk13 = reader.ReadInt32();
			stream.Unk14 = reader.ReadInt32();
			stream.Unk15 = reader.ReadInt32();
			stream.ItemCount = reader.ReadInt32();
			stream.Unk17 = reader.ReadInt32();
			stream.Unk19Count = reader.ReadInt32();
			List<int> items19 = new List<int>();
			// A zero or negative count reads nothing.
			for (int i = 0; i < stream.Unk19Count; i++)
				items19.Add(reader.ReadInt32());
			stream.Unk19 = items19;
			stream.Unk20 = reader.ReadInt32();
			List<PDBHeaderBlockStreamItem> items = new List<PDBHeaderBlockStreamItem>();
			// Enumerable.Range throws ArgumentOutOfRangeException when ItemCount is negative.
			foreach (int i in Enumerable.Range(0, stream.ItemCount)) {
				PDBHeaderBlockStreamItem item = new PDBHeaderBlockStreamItem();
				item.Unk1 = reader.ReadInt32();
				item.Unk2 = reader.ReadInt32();
				item.Unk3 = reader.ReadInt32();
				item.Unk4 = reader.ReadInt32();
				item.Unk5 = reader.ReadInt32();
				item.Unk6 = reader.ReadInt32();
				item.Unk7 = reader.ReadInt32();
				item.Unk8 = reader.ReadInt32();
				item.Unk9 = reader.ReadInt32();
				item.Unk10 = reader.ReadInt32();
				item.Unk11 = reader.ReadInt32();
				items.Add(item);
			}
			stream.Items = items;
			return stream;
		}
	}
}
