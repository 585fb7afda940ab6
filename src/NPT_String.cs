using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct NPT_String
{
	/// <summary>
	/// The header in front of the characters: the length at 0 and the allocated size at 4.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	internal struct Buffer { }

	[SpecialName]
	public unsafe static void Assign(NPT_String* target, NPT_String* source)
	{
		Module1.CopyString(target, source);
	}

	[SpecialName]
	public unsafe static void Release(NPT_String* value)
	{
		// The first four bytes hold a pointer to character data; zero means nothing was allocated.
		uint num = (uint)(*(int*)value);
		if (num != 0u)
		{
			// The allocation begins eight bytes before the stored pointer, so that address is
			// freed.
			Module1.delete((void*) (num - 8u));
		}
	}
}
