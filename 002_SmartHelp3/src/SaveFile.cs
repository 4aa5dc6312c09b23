using System;
using System.Collections;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace SmartHelp3
{
	/// <summary>
	/// A part of the save file; each extension keeps its own.
	/// </summary>
	[Serializable]
	public abstract class Chunk {}

	/// <summary>
	/// The save file: its chunks by type, read when opened and written back on Dispose unless
	/// read-only. A missing file reads as empty.
	/// </summary>
	public sealed class SaveFile: IDisposable
	{
		private string path;
		private bool read_only;
		private Hashtable chunks= new Hashtable(); // type name -> Chunk

		public SaveFile(string path): this(path, false) {}

		public SaveFile(string path, bool read_only)
		{
			this.path= path;
			this.read_only= read_only;
			if(File.Exists(path))
				using(FileStream s= File.OpenRead(path))
					chunks= (Hashtable)new BinaryFormatter().Deserialize(s);
		}

		// A chunk that the file lacks is made with its private constructor.
		public Chunk GetChunk(Type type)
		{
			Chunk chunk= chunks[type.FullName] as Chunk;
			if(chunk==null) chunks[type.FullName]= chunk= (Chunk)Activator.CreateInstance(type, true);
			return chunk;
		}

		public void Dispose()
		{
			if(read_only) return;
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			using(FileStream s= File.Create(path))
				new BinaryFormatter().Serialize(s, chunks);
		}
	}
}
