using System;
using System.IO;

namespace PDB {
	public static class Program {
		public static int Main(string[] args) {
			if (args.Length != 1) {
				Console.Error.WriteLine("Usage: PDB FILE.pdb");
				return 1;
			}
			PDBFile pdbFile = new PDBFile(args[0]);
			string error = null;
			try {
				pdbFile.Read();
			} catch (Exception e) when (e is InvalidDataException || e is IOException) {
				// The log is printed either way, so it shows how far the reading got.
				error = e.Message;
			}
			foreach (string line in pdbFile.DebugLog)
				Console.WriteLine(line);
			if (error == null)
				return 0;
			Console.Error.WriteLine(error);
			return 1;
		}
	}
}
