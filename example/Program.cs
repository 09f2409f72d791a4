// Example: connects to the printer at the address given ("host:port" or a paired Bluetooth
// address), prints a small receipt, reads the printer's status and closes.
using System;
using System.IO;
using System.Threading.Tasks;
using TelviDex;

class Program
{
    static async Task<int> Main(string[] args)
    {
        string address = args.Length > 0 ? args[0] : "127.0.0.1:9100";
        CyroviaWinPhoneSDK printer = new CyroviaWinPhoneSDK();

        int result = await printer.PrinterConnectAsync(address);
        if (result != 0)
        {
            Console.WriteLine("Connect failed: " + result);
            return 1;
        }

        // Alignment 0 left, 1 center; attribute 2 bold, 4 underline; size 0x11 double width and height.
        printer.PrintText("TelviDex Coffee\n", 1, 2, 0x11);
        printer.PrintText("Espresso              2.50\n", 0, 0, 0);
        printer.PrintText("Croissant             1.80\n", 0, 0, 0);
        printer.PrintText("TOTAL                 4.30\n", 0, 4, 0);
        // 101 UPC-A (height 60, module width 2, centered, text below); 202 QR code model 2 (size 4).
        await printer.PrintBarcode("012345678905", 101, 60, 2, 1, 2);
        await printer.PrintBarcode("https://telvidex.example/receipt/42", 202, 0, 4, 1, 0);
        // The logo scaled to 96 dots, centered; pixels darker than 50% print.
        await printer.PrintImage(Path.Combine(AppContext.BaseDirectory, "logo.bmp"), 96, 1, 50);
        printer.LineFeed(3);

        int status = await printer.CheckPrinterStatusAsync();
        Console.WriteLine("Printer status: " + status + (status == 0 ? " (normal)" : status == 1 ? " (paper empty)" : " (cover open)"));

        printer.ClosePrinter();
        return 0;
    }
}
