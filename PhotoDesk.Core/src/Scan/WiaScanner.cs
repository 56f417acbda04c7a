using System.IO;

namespace PhotoDesk.Core.Scan;

/// <summary>
/// Talks to flatbed scanners through Windows Image Acquisition (WIA 2.0) — no third-party suite needed.
/// The whole conversation goes through late binding (<c>dynamic</c> on a COM object), so the
/// app still builds on machines that have no scanner and no WIA.
/// </summary>
public static class WiaScanner
{
    private const string FormatBmp = "{B96B3CAB-0728-11D3-9D7B-0000F81EF32E}";
    private const int ScannerDeviceType = 1;
    private const int HorizontalBedSize = 3074;
    private const int VerticalBedSize = 3075;
    private const int CurrentIntent = 6146;
    private const int HorizontalResolution = 6147;
    private const int VerticalResolution = 6148;
    private const int HorizontalStart = 6149;
    private const int VerticalStart = 6150;
    private const int HorizontalExtent = 6151;
    private const int VerticalExtent = 6152;

    /// <summary>Id of the synthetic scanner that is listed in demo mode.</summary>
    public const string DemoScannerId = "demo-scanner";

    /// <summary>Everything WIA calls a scanner (flatbed, ADF, …); in demo mode only the demo scanner.</summary>
    public static Task<List<ScannerInfo>> ListAsync()
    {
        if (PhotoDesk.Core.Demo.DemoMode.IsOn)
        {
            return Task.FromResult(new List<ScannerInfo> { new(DemoScannerId, Lang.T("Демо-сканер (выдуманный лист)")) });
        }

        return RunSta(() =>
        {
            var result = new List<ScannerInfo>();
            dynamic manager = CreateManager();
            foreach (dynamic info in manager.DeviceInfos)
            {
                // Cameras and video devices are skipped; only scanner-type devices are listed.
                if ((int)info.Type != ScannerDeviceType)
                {
                    continue;
                }

                var name = Lang.T("Сканер");
                foreach (dynamic prop in info.Properties)
                {
                    if (prop.Name == "Name")
                    {
                        // If no Name property exists, the localized generic label stays as the
                        // name.
                        name = (string)prop.Value;
                    }
                }
                result.Add(new ScannerInfo((string)info.DeviceID, name));
            }
            return result;
        });
    }

    /// <summary>Scans one page with the chosen scanner as a BMP at <paramref name="outPath"/>.</summary>
    public static Task<ScannedPage> ScanAsync(string deviceId, int dpi, ScanColor color, string outPath)
    {
        return RunSta(() =>
        {
            try
            {
                dynamic manager = CreateManager();
                dynamic? device = null;
                foreach (dynamic info in manager.DeviceInfos)
                {
                    if ((string)info.DeviceID != deviceId)
                    {
                        continue;
                    }
                    // The loop does not stop at the first match, so if the same id were listed
                    // twice, the last Connect wins.
                    device = info.Connect();
                }
                if (device == null)
                {
                    throw new InvalidOperationException(Lang.T("Сканер не найден. Проверьте, что он включён и подключён."));
                }

                // Bed size the scanner reports (in 1/1000 inch), with a fallback when a property is missing.
                int width = ReadInt(device.Properties, HorizontalBedSize) ?? 8500;
                int height = ReadInt(device.Properties, VerticalBedSize) ?? 11690;

                // WIA item collections are 1-based, so index 1 is the first item.
                dynamic item = device.Items[1];
                // Colour maps to intent 1 and grey to intent 2.
                Write(item.Properties, CurrentIntent, color == ScanColor.Color ? 1 : 2);
                Write(item.Properties, HorizontalResolution, dpi);
                Write(item.Properties, VerticalResolution, dpi);
                Write(item.Properties, HorizontalStart, 0);
                Write(item.Properties, VerticalStart, 0);

                // Bed size is in 1/1000 inch; convert to pixels at the requested resolution.
                Write(item.Properties, HorizontalExtent, (int)(width / 1000.0 * dpi));
                Write(item.Properties, VerticalExtent, (int)(height / 1000.0 * dpi));

                // The scanner returns a single BMP "image file".
                dynamic image = item.Transfer(FormatBmp);

                // The old file is removed before saving, so a file left from an earlier scan at
                // the same path is replaced rather than kept.
                if (File.Exists(outPath))
                {
                    File.Delete(outPath);
                }
                image.SaveFile(outPath);
                return new ScannedPage(outPath, dpi);
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                throw new InvalidOperationException(Describe(ex), ex);
            }
        });
    }

    private static object CreateManager()
    {
        // A null ProgID lookup means WIA is not registered on this machine, which is turned into a
        // readable message instead of a null dereference.
        var type = Type.GetTypeFromProgID("WIA.DeviceManager")
            ?? throw new InvalidOperationException(Lang.T("В Windows нет службы сканирования (WIA)."));
        return Activator.CreateInstance(type)!;
    }

    private static int? ReadInt(dynamic properties, int id)
    {
        foreach (dynamic prop in properties)
        {
            if ((int)prop.PropertyID == id)
            {
                // Convert.ToInt32 accepts whatever numeric type the COM variant carries.
                return Convert.ToInt32(prop.Value);
            }
        }
        return null;
    }

    private static void Write(dynamic properties, int id, int value)
    {
        foreach (dynamic prop in properties)
        {
            if ((int)prop.PropertyID == id)
            {
                // Only a COMException is swallowed here; any other error still propagates.
                try { prop.Value = value; } catch (System.Runtime.InteropServices.COMException)
                {
                    // Some drivers reject an out-of-range value; the scan still works at their own defaults.
                }
                // Only the first property with a matching id is written; an id the item lacks is
                // silently skipped.
                return;
            }
        }
    }

    /// <summary>
    /// The HResult is reinterpreted as unsigned so the cases can be written as the usual 0x8021xxxx
    /// hex values.
    /// </summary>
    private static string Describe(System.Runtime.InteropServices.COMException ex) => unchecked((uint)ex.HResult) switch
    {
        0x80210005 => Lang.T("Сканер выключен или не подключён."),
        0x80210006 => Lang.T("Сканер занят другой программой."),
        0x8021000A => Lang.T("Сканер сейчас недоступен (возможно, прогревается). Попробуйте ещё раз."),
        0x80210001 => Lang.T("Сканер сообщил об ошибке. Проверьте, что крышка закрыта, и попробуйте ещё раз."),
        0x80210064 => Lang.T("Сканирование отменено."),
        _ => Lang.T("Ошибка сканера: ") + ex.Message,
    };

    // WIA must be driven from an STA thread; pool threads are MTA.
    private static Task<T> RunSta<T>(Func<T> work)
    {
        // Continuations run asynchronously so an awaiting caller does not continue on the
        // short-lived STA thread.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                // Every exception from the work, including the InvalidOperationException wrappers,
                // reaches the caller through the task instead of crashing the thread.
                tcs.SetResult(work());
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        })
        {
            // Background thread, so a scan still in progress does not keep the process alive at
            // exit.
            IsBackground = true,
            Name = "WIA",
        };
        // The apartment state must be set before Start; it cannot be changed once the thread runs.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return tcs.Task;
    }
}
