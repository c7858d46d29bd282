/*
 * Pairs a CSV column name with a barcode type, which defaults to "Barcode".
 */
namespace Flex.Controllers;

public class BarcodeColumnMapping
{
    public string CsvColumn { get; set; } = "";
    public string BarcodeType { get; set; } = "Barcode";
}
