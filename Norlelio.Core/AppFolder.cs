namespace Norlelio.Core;

/// <summary>
/// Каталог данных программы в LocalApplicationData.
/// </summary>
public static class AppFolder
{
    public const string Name = "NorlelioConnect";

    /// <summary>
    /// Каталоги прежнего имени программы. Их файлы копируются Adopt-ом при
    /// первом обращении, чтобы после переименования не пропали сохранённые данные.
    /// </summary>
    private static readonly string[] Legacy = ["ZenteLor"];

    /// <summary>
    /// Serialises folder creation and the one-time migration when several threads ask for the path
    /// first.
    /// </summary>
    private static readonly object Gate = new();
    private static bool _migrated;

    public static string Path()
    {
        var folder = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            Name);
        lock (Gate)
        {
            // This runs on every call, so a folder deleted while the app runs is created again.
            Directory.CreateDirectory(folder);
            if (!_migrated)
            {
                // The flag is set before copying. If Adopt throws, later calls still return the
                // folder and do not retry.
                _migrated = true;
                var home = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                Adopt(folder, [.. Legacy.Select(old => System.IO.Path.Combine(home, old))]);
            }
        }

        return folder;
    }

    public static string File(string fileName)
    {
        return System.IO.Path.Combine(Path(), fileName);
    }

    /// <summary>
    /// Копирует файлы из каталогов прежнего имени в новый каталог - только те,
    /// которых здесь ещё нет. Останавливается на первом каталоге, из которого
    /// что-то скопировано.
    /// </summary>
    /// <returns>Сколько файлов перенесено.</returns>
    public static int Adopt(string root, IEnumerable<string> legacyRoots)
    {
        foreach (var legacyRoot in legacyRoots)
        {
            if (!Directory.Exists(legacyRoot))
            {
                continue;
            }

            var moved = 0;
            foreach (var source in Directory.EnumerateFiles(legacyRoot))
            {
                var target = System.IO.Path.Combine(root, System.IO.Path.GetFileName(source));
                // Files already in the new folder always win and are never overwritten by a legacy
                // copy.
                if (System.IO.File.Exists(target))
                {
                    continue;
                }

                try
                {
                    System.IO.File.Copy(source, target);
                    moved++;
                }
                catch (IOException)
                {
                    // Занятый или запертый файл переносится при следующем запуске.
                }
                catch (UnauthorizedAccessException)
                {
                }
            }

            // Only the first legacy folder that yields a copied file is used. A folder whose files
            // all exist already counts as nothing, and the next one is tried.
            if (moved > 0)
            {
                return moved;
            }
        }

        return 0;
    }
}
