/*
 * Lists the mods in the mods folder of the configured game path. RefreshMods reads every jar into
 * _all, and Filter then copies into Mods those whose name contains Search, ignoring case. The
 * folder is read in the constructor and on each refresh, while typing in the search box only
 * filters again.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ValnoZo.Models;
using ValnoZo.Services;

namespace ValnoZo.ViewModels;

// Страница «Моды»: jar-файлы из <папка игры>/mods.
public partial class ModsViewModel : ViewModelBase
{
    private readonly List<ModEntry> _all = new();

    public ModsViewModel() => RefreshMods();

    public ObservableCollection<ModEntry> Mods { get; } = new();

    [ObservableProperty] private string _search = "";
    [ObservableProperty] private string _summary = "";

    partial void OnSearchChanged(string value) => Filter();

    [RelayCommand]
    private void RefreshMods()
    {
        _all.Clear();
        // Settings are loaded afresh here, so a game path changed on the settings page takes
        // effect at the next refresh.
        var dir = Path.Combine(SettingsStore.Load().GamePath, "mods");
        if (!Directory.Exists(dir))
            Summary = Translations.T("ModsNoDir", dir);
        else
        {
            foreach (var jar in Directory.GetFiles(dir, "*.jar").Order())
            {
                // A jar that cannot be read is listed by its file name, so it does not hide the rest.
                try { _all.Add(ModJarReader.Read(jar)); }
                catch { _all.Add(new ModEntry { Name = Path.GetFileNameWithoutExtension(jar), FileName = Path.GetFileName(jar) }); }
            }
            // Unreadable jars count too, but never as required: 5 jars with 2 Required gives
            // ModsSummary with 5 and 2.
            Summary = Translations.T("ModsSummary", _all.Count, _all.Count(m => m.Required));
        }
        Filter();
    }

    private void Filter()
    {
        Mods.Clear();
        // An empty Search matches every name.
        foreach (var m in _all.Where(m => m.Name.Contains(Search, StringComparison.OrdinalIgnoreCase)))
            Mods.Add(m);
    }
}
