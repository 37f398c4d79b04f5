/*
 * Tests PrinterBridge.exe as a separate process: each test writes one JSON request to its stdin,
 * then checks the exit code and the JSON answer from stdout. Start builds and launches the
 * process, Answer reads stdout and the exit code, and Run combines both while discarding stderr.
 * On and Sheet build requests and check sheet fields. The printer writes job pages as PNG files
 * into a temporary folder, and Pages reads them back. Each test instance creates that folder with
 * two test page images and deletes it in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

// Runs PrinterBridge.exe the way the print-layout application does: one JSON request on stdin, one
// JSON answer on stdout and the exit code. Off Windows the printer is the stand-in StubPrinter.
public sealed class BridgeTests : IDisposable
{
    /// <summary>
    /// Raises the serializer's text limit to 4 MiB for both serializing requests and parsing
    /// answers.
    /// </summary>
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
    /// <summary>
    /// A new GUID per instance means each test's output files land in their own folder, so Pages
    /// never sees another test's jobs.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "bridge-" + Guid.NewGuid().ToString("N"));
    readonly string red, blue;

    public BridgeTests()
    {
        Directory.CreateDirectory(folder);
        red = Page("red.png", Color.Red);
        blue = Page("blue.png", Color.Blue);
    }

    public void Dispose()
    {
        Directory.Delete(folder, true);
    }

    // A page image of the proportions of A4 whose top-left quarter is black.
    string Page(string name, Color color)
    {
        string path = Path.Combine(folder, name);
        // 210 × 297 pixels gives the A4 ratio, and the 105 × 148 black rectangle covers the
        // top-left quarter.
        using (Bitmap bitmap = new Bitmap(210, 297))
        using (Graphics graphics = Graphics.FromImage(bitmap))
        {
            graphics.Clear(color);
            graphics.FillRectangle(Brushes.Black, 0, 0, 105, 148);
            bitmap.Save(path, ImageFormat.Png);
        }
        return path;
    }

    Process Start(IDictionary<string, object> request, string dialogSeconds = null)
    {
        // The executable path is quoted so a base directory containing spaces stays a single
        // argument to mono.
        ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PrinterBridge.exe") + "\"")
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        // Sends the printer's page files to this instance's folder, where Pages and
        // CancelFileStopsTheJob look for them.
        start.EnvironmentVariables["STUB_PRINTER_OUT"] = folder;
        // The dialog variable is set only when the caller passes a value; only the configure
        // confirmation test does so.
        if (dialogSeconds != null) { start.EnvironmentVariables["STUB_PRINTER_DIALOG_SECONDS"] = dialogSeconds; }
        Process process = Process.Start(start);
        // A null request sends text that is not JSON, to test how the bridge handles input it
        // cannot parse.
        process.StandardInput.Write(request == null ? "not json" : Json.Serialize(request));
        // Closing stdin marks the end of the request so the bridge can finish reading it.
        process.StandardInput.Close();
        return process;
    }

    Dictionary<string, object> Answer(Process process, int exitCode)
    {
        // Stdout is read to the end before WaitForExit, so a long answer cannot fill the pipe and
        // stall both processes.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // The raw output is the failure message, so a wrong exit code shows what the bridge
        // actually answered.
        Assert.True(exitCode == process.ExitCode, output);
        return (Dictionary<string, object>)Json.DeserializeObject(output);
    }

    Dictionary<string, object> Run(IDictionary<string, object> request, int exitCode = 0, string dialogSeconds = null)
    {
        using (Process process = Start(request, dialogSeconds))
        {
            // Stderr is redirected, so it is drained in the background and discarded, which keeps
            // progress lines from blocking the bridge.
            process.ErrorDataReceived += (sender, line) => { };
            process.BeginErrorReadLine();
            return Answer(process, exitCode);
        }
    }

    string Error(IDictionary<string, object> request)
    {
        // Failed requests are expected to exit with code 1 and carry their message in "error".
        return (string)Run(request, 1)["error"];
    }

    static Dictionary<string, object> On(string action, params object[] fields)
    {
        Dictionary<string, object> request = new Dictionary<string, object> { { "action", action }, { "printer", "StubPrinter" } };
        // Fields come in name/value pairs; for example, On("size", "expectedWidth", 300,
        // "expectedHeight", 500) yields four keys.
        for (int i = 0; i < fields.Length; i += 2) { request[(string)fields[i]] = fields[i + 1]; }
        return request;
    }

    static void Sheet(Dictionary<string, object> info, string paperName, double width, double height, bool landscape)
    {
        Assert.Equal(paperName, info["paperName"]);
        Assert.Equal(width, Convert.ToDouble(info["width"]));
        Assert.Equal(height, Convert.ToDouble(info["height"]));
        Assert.Equal(landscape, info["landscape"]);
    }

    static string State(Dictionary<string, object> info)
    {
        return (string)info["state"];
    }

    object KeyOf(string paperName)
    {
        object[] papers = (object[])Run(On("info"))["papers"];
        // Single throws unless exactly one listed paper has the name, so a missing or duplicated
        // paper fails the test here.
        return papers.Cast<Dictionary<string, object>>().Single(paper => (string)paper["name"] == paperName)["key"];
    }

    Dictionary<string, object> Sized(double width, double height)
    {
        return Run(On("size", "expectedWidth", width, "expectedHeight", height));
    }

    // The saved pages of one job, with their sizes in pixels.
    List<Bitmap> Pages(object jobId)
    {
        // Files are named jobId-N.png and ordered by N as an integer, so page 10 follows page 9
        // rather than page 1. Each returned Bitmap keeps its file open until the caller disposes
        // it.
        return Directory.GetFiles(folder, jobId + "-*.png")
            .OrderBy(path => int.Parse(Path.GetFileNameWithoutExtension(path).Split('-')[1]))
            .Select(path => new Bitmap(path)).ToList();
    }

    [Fact]
    public void SelftestAnswersOk()
    {
        Assert.Equal(new Dictionary<string, object> { { "ok", true }, { "sourceBits", 8 } }, Run(new Dictionary<string, object> { { "action", "selftest" } }));
    }

    [Fact]
    public void BadRequestsAnswerErrors()
    {
        Assert.Equal("Не выбран принтер.", Error(new Dictionary<string, object>()));
        // Unparseable input must still produce exit code 1 and a non-empty error.
        Assert.False(string.IsNullOrEmpty(Error(null)));
        Assert.Equal("Принтер не установлен.", Error(new Dictionary<string, object> { { "action", "info" }, { "printer", "NoSuchPrinter" } }));
        Assert.Equal("Неизвестная операция.", Error(On("scan")));
    }

    [Fact]
    public void InfoDescribesTheSelectedSheet()
    {
        Dictionary<string, object> info = Run(On("info"));
        Assert.Equal(5, ((object[])info["papers"]).Length);
        Sheet(info, "A4", 210, 297, false);
        Assert.Equal(100, info["dpiX"]);
        Assert.Equal(100, info["dpiY"]);
        // 5.08 mm is 0.2 inch on every side.
        Assert.All(((Dictionary<string, object>)info["margins"]).Values, margin => Assert.Equal(5.08, Convert.ToDouble(margin)));
        Assert.False(string.IsNullOrEmpty(State(info)));
    }

    [Fact]
    public void PaperSelectsByKey()
    {
        Sheet(Run(On("paper", "paperKey", KeyOf("A3"))), "A3", 297, 420, false);
        // "99:9" matches no listed paper.
        Assert.Equal("Бумага больше не доступна в выбранном драйвере.", Error(On("paper", "paperKey", "99:9")));
    }

    [Fact]
    public void SizeSetsCustomOrNamedSheets()
    {
        Dictionary<string, object> custom = Sized(300, 500);
        // 300 × 500 mm matches no listed paper, so the sheet is custom, with an empty name and
        // key.
        Sheet(custom, "", 300, 500, false);
        Assert.Equal("", custom["paperKey"]);
        // 297 × 210 mm is A4 turned sideways, so it is reported as A4 landscape.
        Sheet(Sized(297, 210), "A4", 297, 210, true);
        // StartsWith is used because the message goes on past the size.
        Assert.StartsWith("Драйвер не поддерживает размер печатного листа 900 × 500 мм", Error(On("size", "expectedWidth", 900, "expectedHeight", 500)));
        string range = "Размер бумаги должен быть положительным, не более 3276,7 мм и с точностью до 0,1 мм.";
        Assert.Equal(range, Error(On("size", "expectedWidth", 0, "expectedHeight", 500)));
        // 100.05 mm is finer than 0.1 mm, so it fails the same range rule as zero does.
        Assert.Equal(range, Error(On("size", "expectedWidth", 100.05, "expectedHeight", 500)));
    }

    [Fact]
    public void SavedStateGivesTheSheetBack()
    {
        string state = State(Sized(300, 500));
        Sheet(Run(On("info", "state", state)), "", 300, 500, false);
        Assert.Equal("Настройки драйвера устарели. Выберите принтер заново.",
            Error(On("info", "state", Convert.ToBase64String(Convert.FromBase64String(state).Take(100).ToArray()))));
    }

    [Fact]
    public void ColorCheckAcceptsAppManagedColor()
    {
        Assert.Equal(new Dictionary<string, object> { { "ok", true }, { "icm", true }, { "bpp", 1 } }, Run(On("color-check")));
    }

    [Fact]
    public void PrintSavesEachPageStretchedOverTheSheet()
    {
        foreach (bool appManagedColor in new[] { false, true })
        {
            List<string> progress = new List<string>();
            Dictionary<string, object> answer;
            using (Process process = Start(On("print", "pages", new[] { red, blue }, "appManagedColor", appManagedColor)))
            {
                // A null Data marks the end of stderr and is not recorded.
                process.ErrorDataReceived += (sender, line) => { if (line.Data != null) { progress.Add(line.Data); } };
                process.BeginErrorReadLine();
                answer = Answer(process, 0);
            }
            Assert.Equal(true, answer["ok"]);
            Assert.Equal(2, answer["pagesSent"]);
            // Each progress line is the page number followed by the page count.
            Assert.Equal(new[] { "PRINT_STUDIO_PROGRESS:1:2", "PRINT_STUDIO_PROGRESS:2:2" }, progress);
            List<Bitmap> pages = Pages(answer["jobId"]);
            Assert.Equal(2, pages.Count);
            for (int i = 0; i < 2; i++)
            {
                // A4 at 100 dpi is 826.8 × 1169.3 pixels, less 40 pixels of margin in each
                // direction, which gives 787 × 1129.
                Assert.Equal(new Size(787, 1129), pages[i].Size);
                // The black quarter of the image ends at the middle of the sheet, less the margin.
                Assert.Equal(Color.Black.ToArgb(), pages[i].GetPixel(380, 540).ToArgb());
                // The stretched black quarter ends near 393 × 563, so (410, 570) lies in the page
                // colour.
                Assert.Equal((i == 0 ? Color.Red : Color.Blue).ToArgb(), pages[i].GetPixel(410, 570).ToArgb());
                pages[i].Dispose();
            }
        }
    }

    [Fact]
    public void PrintChecksTheExpectedSheetAndPages()
    {
        // The expected 210 × 297 mm matches the selected A4, so printing goes ahead; 297 × 420 mm
        // does not match.
        Assert.Equal(true, Run(On("print", "pages", new[] { red }, "expectedWidth", 210, "expectedHeight", 297))["ok"]);
        Assert.Equal("Драйвер изменил размер бумаги. Выберите бумагу заново перед печатью.",
            Error(On("print", "pages", new[] { red }, "expectedWidth", 297, "expectedHeight", 420)));
        Assert.Equal("Неверное число страниц печати.", Error(On("print", "pages", new string[0])));
    }

    [Fact]
    public void RollSegmentsPrintAtTheirOwnSizes()
    {
        // Each mode pairs a saved state from a size call with its sheet size; pageModeIndices
        // picks a mode for each page in order.
        object[] modes = {
            new Dictionary<string, object> { { "state", State(Sized(300, 500)) }, { "width", 300 }, { "height", 500 } },
            new Dictionary<string, object> { { "state", State(Sized(300, 800)) }, { "width", 300 }, { "height", 800 } } };
        Dictionary<string, object> answer = Run(On("print", "pages", new[] { red, blue, red },
            "pageModes", modes, "pageModeIndices", new[] { 0, 1, 0 }));
        Assert.Equal(3, answer["pagesSent"]);
        List<Bitmap> pages = Pages(answer["jobId"]);
        // 300 x 500 mm and 300 x 800 mm at 100 dpi, less 0.2 inch on each side.
        Assert.Equal(new[] { new Size(1141, 1929), new Size(1141, 3110), new Size(1141, 1929) }, pages.Select(page => page.Size));
        pages.ForEach(page => page.Dispose());
    }

    [Fact]
    public void CancelFileStopsTheJob()
    {
        string cancel = Path.Combine(folder, "cancel");
        // The cancel file exists before the job starts, so no page is printed.
        File.WriteAllText(cancel, "");
        Assert.Equal(new Dictionary<string, object> { { "cancelled", true }, { "pages", 0 } },
            Run(On("print", "pages", new[] { red }, "cancelFile", cancel)));
        File.Delete(cancel);
        // 200 pages keep the job running long enough for it to be cancelled partway through.
        string[] pages = Enumerable.Range(0, 200).Select(i => i % 2 == 0 ? red : blue).ToArray();
        using (Process process = Start(On("print", "pages", pages, "cancelFile", cancel)))
        {
            // Waiting for the first progress line makes sure the job has started before the cancel
            // file appears.
            Assert.Equal("PRINT_STUDIO_PROGRESS:1:200", process.StandardError.ReadLine());
            File.WriteAllText(cancel, "");
            Assert.Equal(true, Answer(process, 0)["cancelled"]);
        }
        // No page files from either cancelled run remain in the folder.
        Assert.Empty(Directory.GetFiles(folder, "*-*.png"));
    }

    [Fact]
    public void ConfigureWithTestAutoCancelClosesTheDialog()
    {
        Stopwatch clock = Stopwatch.StartNew();
        Assert.Equal(new Dictionary<string, object> { { "cancelled", true } }, Run(On("configure", "testAutoCancel", true)));
        // The call must take at least 2.9 seconds, so the dialog stayed open before the automatic
        // cancel closed it.
        Assert.True(clock.Elapsed.TotalSeconds >= 2.9);
    }

    [Fact]
    public void ConfigureAnswersTheSheetConfirmedInTheDialog()
    {
        string state = State(Run(On("paper", "paperKey", KeyOf("A3"))));
        // Passing "1" sets the dialog variable, and the answer must describe the A3 sheet saved in
        // the state.
        Sheet(Run(On("configure", "state", state), 0, "1"), "A3", 297, 420, false);
    }
}
