// MainView reads the picker types by their bare names (PickFileAsync("PDF öffnen", PdfType, ...)).
global using static SymeVel.App.Services.FileTypes;
using Avalonia.Platform.Storage;

namespace SymeVel.App.Services;

/// <summary>File types offered in the open and save pickers.</summary>
public static class FileTypes
{
    public static readonly FilePickerFileType PdfType = new("PDF-Dokumente")
    {
        Patterns = ["*.pdf"], MimeTypes = ["application/pdf"]
    };

    public static readonly FilePickerFileType ImageType = new("Bilder")
    {
        Patterns = ImageLoader.Extensions.Select(e => "*" + e).ToArray(),
        MimeTypes = ["image/png", "image/jpeg", "image/bmp", "image/gif"]
    };

    public static readonly FilePickerFileType ExcelType = new("Excel-Arbeitsmappen")
    {
        Patterns = ["*.xlsx", "*.xlsm"],
        MimeTypes = ["application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "application/vnd.ms-excel.sheet.macroEnabled.12"]
    };

    public static readonly FilePickerFileType CsvType = new("CSV (Semikolon)")
    {
        Patterns = ["*.csv", "*.txt"], MimeTypes = ["text/csv", "text/plain"]
    };
}
