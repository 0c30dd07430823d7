namespace ValnoZo.Models;

/// <summary>Мод из jar-файла инстанса, как его прочитал ModJarReader.</summary>
public class ModEntry
{
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public string Description { get; set; } = "";
    public string Authors { get; set; } = "";
    public string FileName { get; set; } = "";
    public bool Required { get; set; }
}
