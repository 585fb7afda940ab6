/*
 * Releases a 40-byte native HTTP URL through the general URL destroy routine.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 40)]
internal struct NPT_HttpUrl
{
	[SpecialName]
	public unsafe static void Release(NPT_HttpUrl* url)
	{
		Module1.DestroyUrl((NPT_Url*)url);
	}
}
