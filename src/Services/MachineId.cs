namespace TalleTec.Services;

/// <summary>This PC as the licence sees it: its name, and an id made once and kept beside the licence state.</summary>
internal static class MachineId
{
    private static string? _id;

    public static string Name => Environment.MachineName;

    public static string Id => _id ??= LoadOrCreate();

    private static string LoadOrCreate()
    {
        var path = Path.Combine(ProductInfo.DataDirectory, "device-id");
        try
        {
            if (File.Exists(path))
            {
                var stored = File.ReadAllText(path).Trim();
                if (stored.Length >= 16) return stored;
            }
            var id = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(ProductInfo.DataDirectory);
            File.WriteAllText(path, id);
            return id;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Without a writable data folder the id holds for this run only.
            return Guid.NewGuid().ToString("N");
        }
    }
}
