using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct NPT_String
{
	[SpecialName]
	public unsafe static void Assign(NPT_String* target, NPT_String* source)
	{
		Module1.ne(target, source);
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
			Module1.delete(num - 8u);
		}
	}
}
