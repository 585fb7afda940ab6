using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using IDMUSBControllerWrapper;
using PeldaTor;

/// <summary>
/// Finds device apps through usbmuxd, streams images from the first one, and after the number of
/// images given on the command line (3 by default) aborts and disposes both objects.
/// </summary>
public class Program : IDMUSBControllerDelegate, JALNETIXDeviceDelegate
{
    private readonly BlockingCollection<string> urls = new BlockingCollection<string>();
    private readonly ManualResetEvent enoughImages = new ManualResetEvent(false);
    private readonly ManualResetEvent disconnectedEvent = new ManualResetEvent(false);
    private readonly int count;
    private int images;

    private Program(int count)
    {
        this.count = count;
    }

    public static void Main(string[] args)
    {
        Program program = new Program(args.Length > 0 ? int.Parse(args[0]) : 3);
        IDMUSBController controller = new IDMUSBController(program);
        JALNETIXDevice device = new JALNETIXDevice(program.urls.Take(), program);
        program.enoughImages.WaitOne();
        device.abort();
        program.disconnectedEvent.WaitOne();
        device.Dispose();
        controller.Dispose();
    }

    public void OnUSBDeviceFound(string name, int handle, string url)
    {
        Console.WriteLine("found {0} (handle {1}) at {2}", name, handle, url);
        urls.Add(url);
    }

    public void OnUSBDeviceRemoved(string url)
    {
        Console.WriteLine("removed {0}", url);
    }

    public void newImage(Stream data, uint size, string mimetype)
    {
        // Images that arrive between the last one counted and the abort are not printed.
        if (++images <= count)
        {
            Console.WriteLine("image {0}: {1} bytes, {2}", images, size, mimetype);
        }
        if (images == count)
        {
            enoughImages.Set();
        }
    }

    public void disconnected()
    {
        Console.WriteLine("disconnected");
        disconnectedEvent.Set();
    }
}
