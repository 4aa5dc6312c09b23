using System;
using System.Collections;

namespace SmartHelp3.APIPatcher
{
	/// <summary>
	/// A patch in front of an import: it gets the call and passes it on with ring.CallNext().
	/// </summary>
	public delegate int PatchFunction(Ring ring);

	/// <summary>
	/// One call of a patched import on its way down the chain of patches.
	/// </summary>
	public sealed class Ring
	{
		public readonly string function;
		private PatchFunction[] patches;
		private int next;
		private PatchFunction import;
		private int[] args;

		internal Ring(string function, PatchFunction[] patches, int next, PatchFunction import, int[] args)
		{
			this.function= function;
			this.patches= patches;
			this.next= next;
			this.import= import;
			this.args= args;
		}

		public int this[int i]
		{
			get{return args[i];}
		}

		// Runs the next patch or, after the last one, the import itself.
		public int CallNext()
		{
			if(next<patches.Length) return patches[next](new Ring(function, patches, next+1, import, args));
			return import(this);
		}
	}

	/// <summary>
	/// The patches put in front of a module's imports. No code or import table is rewritten: a
	/// module's call of dll!function comes to Call, which runs the patches, newest first, then the
	/// import.
	/// </summary>
	public sealed class APIChain
	{
		private static Hashtable chains= new Hashtable(); // "module!dll!function" -> ArrayList of PatchFunction, newest first

		private static string Key(string module, string dll, string function)
		{
			return (module + "!" + dll + "!" + function).ToLower();
		}

		// args: the parameter count of the import
		public static void Patch(string module, string dll, string function, PatchFunction patch, int args)
		{
			lock(chains)
			{
				ArrayList chain= chains[Key(module, dll, function)] as ArrayList;
				if(chain==null) chains[Key(module, dll, function)]= chain= new ArrayList();
				chain.Insert(0, patch);
			}
		}

		public static void Unpatch(string module, string dll, string function, PatchFunction patch)
		{
			lock(chains)
			{
				ArrayList chain= chains[Key(module, dll, function)] as ArrayList;
				if(chain!=null) chain.Remove(patch);
			}
		}

		public static int Call(string module, string dll, string function, PatchFunction import, params int[] args)
		{
			PatchFunction[] patches= new PatchFunction[0];
			lock(chains)
			{
				ArrayList chain= chains[Key(module, dll, function)] as ArrayList;
				if(chain!=null) patches= (PatchFunction[])chain.ToArray(typeof(PatchFunction));
			}
			return new Ring(function, patches, 0, import, args).CallNext();
		}
	}
}
