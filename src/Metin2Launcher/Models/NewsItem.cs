/*
 * Holds one news entry's date, title and text as strings.
 */
namespace Metin2Launcher.Models;

public class NewsItem
{
    public string Date { get; set; } = "";
    public string Title { get; set; } = "";
    public string Text { get; set; } = "";
}
