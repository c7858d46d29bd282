using System.Net;
using System.Text;
using Flex.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;

namespace Flex.Tests;

/// <summary>PDF output: the PDFs not tested with their own area — the item template's barcode label.</summary>
[Collection(nameof(AppCollection))]
public class PdfTests(FlexApp app)
{
    /// <summary>
    /// Reads a PDF back with PDFsharp: the text of every page (the stand-in writes single-byte
    /// WinAnsi strings) and the count of rectangles drawn (bars, backgrounds).
    /// </summary>
    internal static (string Text, int Rectangles) Read(byte[] pdf)
    {
        Assert.StartsWith("%PDF", Encoding.ASCII.GetString(pdf, 0, 4));
        var text = new StringBuilder();
        var rectangles = 0;
        foreach (var page in PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import).Pages)
            foreach (var op in ContentReader.ReadContent(page).OfType<COperator>())
            {
                rectangles += op.OpCode.Name == "re" ? 1 : 0;
                if (op.OpCode.Name is "Tj" or "TJ")
                    text.AppendJoin("", op.Operands.OfType<CString>().Concat(op.Operands.OfType<CArray>().SelectMany(a => a.OfType<CString>())).Select(s => s.Value)).Append('\n');
            }
        return (text.ToString(), rectangles);
    }

    [Fact]
    public async Task A_template_barcode_label_downloads_as_a_pdf_with_its_name_values_and_bars()
    {
        var client = await app.SignInAsync();
        var tag = Guid.NewGuid().ToString("N")[..8];
        Assert.Equal(HttpStatusCode.Redirect, (await FlexApp.PostFormAsync(client, "/ItemTemplates/Create", "/ItemTemplates/Create",
            new() { ["Name"] = "Elbow " + tag, ["Description"] = "Copper 15mm" })).StatusCode);
        using var scope = app.Services.CreateScope();
        var id = await scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().ItemTemplates.Where(t => t.Name == "Elbow " + tag).Select(t => t.Id).FirstAsync();
        foreach (var (value, type) in new[] { ("C" + tag, "Code128"), ("Q" + tag, "QR") })
            Assert.Contains("\"success\":true", await (await FlexApp.PostFormAsync(client, $"/ItemTemplates/Details/{id}", "/ItemTemplates/AddBarcode",
                new() { ["templateId"] = id.ToString(), ["barcodeValue"] = value, ["barcodeType"] = type })).Content.ReadAsStringAsync());

        var label = await client.GetAsync($"/ItemTemplates/GenerateBarcode/{id}");
        Assert.Equal("application/pdf", label.Content.Headers.ContentType!.MediaType);
        var (text, bars) = Read(await label.Content.ReadAsByteArrayAsync());
        Assert.Contains("Elbow " + tag, text);
        Assert.Contains($"C{tag}  (Code128, primary)", text);
        Assert.Contains($"Q{tag}  (QR)", text);
        Assert.True(bars > 40, $"{bars} bars");
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/ItemTemplates/GenerateBarcode/999999")).StatusCode);
    }
}
