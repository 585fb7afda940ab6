using System.Text;
using Xunit;

/// <summary>
/// The rules that the jobs rest on, through Module1's own members.
/// </summary>
public unsafe class RuleTests
{
    private static NPT_String* NewString(string text)
    {
        NPT_String* s = Module1.ConstructString((NPT_String*) Module1.@new(4));
        fixed (byte* chars = Encoding.ASCII.GetBytes(text + "\0"))
        {
            Module1.AssignString(s, (sbyte*) chars);
        }
        return s;
    }

    private static bool Equals(NPT_String* s, string text)
    {
        fixed (byte* chars = Encoding.ASCII.GetBytes(text + "\0"))
        {
            return Module1.StringEquals(s, (sbyte*) chars);
        }
    }

    [Fact]
    public void DeviceMapAddsFindsAndErasesEntries()
    {
        DeviceMap* map = Module1.ConstructDeviceMap((DeviceMap*) Module1.@new(12));
        NPT_String* key = NewString("udid-1");
        NPT_String* unknown = NewString("udid-2");
        JALNETIX_USBController.DeviceInfo info;
        *(int*) &info = 7;
        Module1.AssignString(Module1.ConstructString((NPT_String*) ((byte*) &info + 4)), "udid-1");
        Module1.ConstructAppInfoArray((AppInfoArray*) ((byte*) &info + 8));
        DeviceMap.Entry* entry = (DeviceMap.Entry*) Module1.@new(24);
        Module1.ClearBlock(entry, 24);
        Module1.CopyString(Module1.GetEntryKey(entry), key);
        Module1.SetEntryValue(entry, &info);
        Module1.AddEntryItem(Module1.GetDeviceEntries(map), &entry);

        JALNETIX_USBController.DeviceInfo* found = null;
        Assert.Equal(0, Module1.GetDeviceInfo(map, key, &found));
        Assert.Equal(7, *(int*) found);
        Assert.True(Equals((NPT_String*) ((byte*) found + 4), "udid-1"));
        Assert.Equal(-20005, Module1.GetDeviceInfo(map, unknown, &found));
        Assert.True(found == null);

        ListHandle.Iterator position;
        Module1.GetEntryListFirst(Module1.GetDeviceEntries(map), &position);
        Module1.DeleteEntry(null, entry);
        Assert.Equal(0, Module1.EraseEntry(Module1.GetDeviceEntries(map), &position));
        Assert.False(Module1.HasKey(map, key));
        Assert.Equal(new[] { 0, 0, 0 }, new[] { *(int*) map, *((int*) map + 1), *((int*) map + 2) });
    }

    [Fact]
    public void AppArrayKeepsEveryCopyWhenItGrows()
    {
        AppInfoArray* apps = Module1.ConstructAppInfoArray((AppInfoArray*) Module1.@new(12));
        JALNETIX_USBController.DeviceAppInfo app;
        NPT_String* url = Module1.ConstructString((NPT_String*) ((byte*) &app + 4));
        for (int port = 4752; port < 4757; port++)
        {
            *(int*) &app = port;
            Module1.AssignString(url, "http://udid:" + port + "/");
            Assert.Equal(0, Module1.AddAppInfo(apps, &app));
        }
        Assert.Equal(5u, Module1.GetAppInfoCount(apps));
        Assert.Equal(8, *(int*) apps);
        for (uint i = 0; i < 5; i++)
        {
            JALNETIX_USBController.DeviceAppInfo* item = Module1.GetAppInfoAt(apps, i);
            Assert.Equal(4752 + (int) i, *(int*) item);
            Assert.True(Equals((NPT_String*) ((byte*) item + 4), "http://udid:" + (4752 + i) + "/"));
        }
        Module1.DestroyAppInfoArray(apps);
    }

    [Fact]
    public void StringsAssignCompareCopyAndRelease()
    {
        NPT_String* s = NewString("abc");
        Assert.Equal(3u, Module1.GetBufferLength(Module1.GetStringBuffer(s)));
        Assert.True(Equals(s, "abc"));
        Assert.False(Equals(s, "abd"));
        Assert.False(Equals(s, "ab"));
        Assert.False(Equals(s, "abcd"));
        Assert.False(Equals(s, "ABC"));

        NPT_String* copy = Module1.ConstructString((NPT_String*) Module1.@new(4));
        NPT_String.Assign(copy, s);
        Assert.True(Equals(copy, "abc"));
        Assert.NotEqual(*(int*) s, *(int*) copy);
        NPT_String.Release(s);
        Assert.True(Equals(copy, "abc"));

        NPT_String* empty = NewString("");
        Assert.Equal(0, *(int*) empty);
        Assert.True(Equals(empty, ""));
        NPT_String.Assign(copy, empty);
        Assert.Equal(0, *(int*) copy);
    }

    [Theory]
    [InlineData(4751, false)]
    [InlineData(4752, true)]
    [InlineData(4762, true)]
    [InlineData(4763, false)]
    public void AppPortsAre4752To4762(int port, bool inRange)
    {
        Assert.Equal(inRange, Module1.IsDeviceAppPort(port));
    }
}
