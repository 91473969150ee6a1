using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace ElbeDex;

using Color = System.Drawing.Color;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using Rectangle = System.Drawing.Rectangle;

public sealed class CardPaymentConsent
{
    /// <summary>
    /// Amounts at or above 50,000 need a signature and are the minimum for installments.
    /// </summary>
    public const int SignatureThreshold = 50_000;

    public string RequestId { get; }
    public int Amount { get; }
    public int InstallmentMonths { get; }
    internal string NiceSignature { get; }
    // 5만원 이상은 화면서명(비트맵) 또는 단말기 전자서명(NICE) 중 하나가 필수다.
    public bool HasSignature => _bitmap is not null || NiceSignature.Length > 0;
    private readonly byte[]? _bitmap;

    private CardPaymentConsent(string requestId, int amount, int months, byte[]? bitmap, string native)
    { RequestId = requestId; Amount = amount; InstallmentMonths = months; _bitmap = bitmap; NiceSignature = native; }

    public static CardPaymentConsent Create(string requestId, int amount, int months,
        byte[]? bitmap = null, string niceSignature = "")
    {
        if (string.IsNullOrWhiteSpace(requestId) || amount <= 0)
            throw new ArgumentException("결제 요청과 금액을 확인해 주세요.");
        // Zero months means a lump sum; for example 30,000 over 3 months is rejected, and so is
        // 60,000 over 1 month.
        if (months != 0 && (amount < SignatureThreshold || months is < 2 or > 36))
            throw new ArgumentException("할부는 5만원 이상, 2~36개월 중 선택해 주세요.");
        var normalized = bitmap is null ? null : NormalizeSignatureBitmap(bitmap);
        var native = niceSignature.Trim();
        // The trimmed text must be 20 to 2096 hex digits.
        if (native.Length > 0 && !Regex.IsMatch(native, @"\A[0-9a-fA-F]{20,2096}\z"))
            throw new ArgumentException("단말기 서명 데이터가 올바르지 않습니다.");
        // A bad image already threw during normalization, so this only catches a signature that is
        // absent altogether.
        if (amount >= SignatureThreshold && normalized is null && native.Length == 0)
            throw new ArgumentException("5만원 이상 결제는 서명이 필요합니다.");
        return new(requestId, amount, months, normalized, native);
    }

    public static void Validate(CardPaymentConsent? consent, string requestId, int amount, bool barcode)
    {
        if (consent is null)
        {
            if (amount >= SignatureThreshold)
                throw new InvalidOperationException("서명 없이 5만원 이상 승인 요청을 보낼 수 없습니다.");
            return;
        }
        // && binds tighter than ||, so this throws on a changed request id or amount, or on a
        // missing signature at or above the threshold.
        if (consent.RequestId != requestId || consent.Amount != amount ||
            amount >= SignatureThreshold && !consent.HasSignature)
            throw new InvalidOperationException("결제금액이 변경되었습니다. 서명을 다시 입력해 주세요.");
        if (barcode && consent.InstallmentMonths != 0)
            throw new InvalidOperationException("간편결제는 일시불로 진행해 주세요.");
    }

    public static byte[] NormalizeSignatureBitmap(byte[] bytes)
    {
        if (bytes.Length == 0 || bytes.Length > 4_000_000) throw new ArgumentException("서명 이미지가 올바르지 않습니다.");
        // Decode on white paper before converting to the 1bpp form NICE accepts.
        // Treating transparent pixels as black would otherwise accept an invisible signature.
        using var input = new MemoryStream(bytes);
        using var source = new Bitmap(input);
        // The image is scaled to 128×64 on a white canvas without keeping its aspect ratio.
        using var flattened = new Bitmap(128, 64, PixelFormat.Format24bppRgb);
        using (var graphics = Graphics.FromImage(flattened))
        {
            graphics.Clear(Color.White);
            graphics.DrawImage(source, 0, 0, 128, 64);
        }

        using var normalized = new Bitmap(128, 64, PixelFormat.Format1bppIndexed);
        var palette = normalized.Palette;
        palette.Entries[0] = Color.Black; // DecSign API expects this exact 1bpp convention.
        palette.Entries[1] = Color.White;
        normalized.Palette = palette;
        var data = normalized.LockBits(new Rectangle(0, 0, 128, 64), ImageLockMode.WriteOnly, PixelFormat.Format1bppIndexed);
        // Every bit starts as 1, which is white at palette index 1, so only cleared bits become
        // black marks; stride may include row padding.
        var rows = Enumerable.Repeat((byte)0xff, data.Stride * 64).ToArray();
        var marks = 0;
        int minX = 128, minY = 64, maxX = 0, maxY = 0;
        for (var y = 0; y < 64; y++)
            for (var x = 0; x < 128; x++)
            {
                var pixel = flattened.GetPixel(x, y);
                // A channel sum of 540 or more (an average of 180) counts as paper; mid-gray
                // 128,128,128 sums to 384 and becomes a mark.
                if (pixel.R + pixel.G + pixel.B >= 540) continue;
                // Bits are MSB-first, so x=10 clears mask 0x20 in byte 1 of the row.
                rows[y * data.Stride + x / 8] &= (byte)~(0x80 >> x % 8);
                marks++; minX = Math.Min(minX, x); minY = Math.Min(minY, y);
                maxX = Math.Max(maxX, x); maxY = Math.Max(maxY, y);
            }
        Marshal.Copy(rows, 0, data.Scan0, rows.Length);
        normalized.UnlockBits(data);
        // Rejects 12 or fewer than 12 marks, more than 4096 of the 8192 pixels, or marks spanning
        // fewer than 9 columns or 4 rows.
        if (marks < 12 || marks > 4096 || maxX - minX < 8 || maxY - minY < 3)
            throw new ArgumentException("서명란에 서명을 입력해 주세요.");
        using var output = new MemoryStream();
        normalized.Save(output, ImageFormat.Bmp);
        return output.ToArray();
    }

    public CardSignatureFile? CreateSignatureFile() =>
        _bitmap is null ? null : new CardSignatureFile(_bitmap);

    public string ToNiceSignature(IntPtr module)
    {
        // A terminal signature takes precedence over the bitmap.
        if (NiceSignature.Length > 0) return NiceSignature;
        if (_bitmap is null) return "";

        // The temporary file is deleted when the using scope ends, after the native call.
        using var file = CreateSignatureFile()!;
        var converter = Marshal.GetDelegateForFunctionPointer<ConvertSignature>(
            NativeLibrary.GetExport(module, "GetDecSignData"));
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // RegisterProvider makes code page 949 available; the null-terminated path is EUC-KR, and
        // unencodable characters throw instead of being replaced.
        var euckr = Encoding.GetEncoding(949, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
        var output = new byte[4096];
        var pathBytes = euckr.GetBytes(file.Path + "\0");
        var result = converter(2, pathBytes, output);
        // The 4096-byte buffer is read as ASCII with trailing zeros removed before validation.
        var signature = Encoding.ASCII.GetString(output).TrimEnd('\0').Trim();
        if (result != 1 || !Regex.IsMatch(signature, @"\A[0-9a-fA-F]{20,2096}\z"))
            throw new InvalidOperationException("화면 서명을 단말기에 전달할 수 없어 결제를 중단했습니다.");
        return signature;
    }

    public static string CaptureNiceSignature(IntPtr module)
    {
        var request = Marshal.GetDelegateForFunctionPointer<RequestSignature>(
            NativeLibrary.GetExport(module, "REQ_SIGNDATA"));
        var output = new byte[4096];
        var result = request(output);
        var signature = Encoding.ASCII.GetString(output).TrimEnd('\0').Trim();
        if (result != 1 || !Regex.IsMatch(signature, @"\A[0-9a-fA-F]{20,2096}\z"))
            throw new InvalidOperationException("단말기 서명을 받지 못했습니다. 화면에 서명해 주세요.");
        return signature;
    }

    public static string SetNiceSignature(string message, string signature, bool barcode)
    {
        var fields = message.Split('\u001C').ToList();
        // Slot 24 for barcode and 19 otherwise, matching the 0300/0200 choice in
        // RedactNiceSignature; padding keeps at least one field after the slot.
        var index = barcode ? 24 : 19;
        while (fields.Count <= index + 1) fields.Add("");
        fields[index] = signature;
        return string.Join('\u001C'.ToString(), fields);
    }

    public static string RedactNiceSignature(string message)
    {
        var fields = message.Split('\u001C');
        // Redacts only messages of type 0200 or 0300 with more than 19 fields.
        if (fields.Length > 19 && fields[0] is "0200" or "0300")
        {
            var index = fields[0] == "0300" ? 24 : 19;
            if (fields.Length > index && fields[index].Length > 0) fields[index] = "[SIGNATURE]";
        }
        var redacted = string.Join('\u001C'.ToString(), fields);
        // 할부개월을 표식으로 덧붙여 ReadNiceInstallment가 다시 읽을 수 있게 한다.
        return fields.Length <= 6 ? redacted : redacted + " |pcp-installment=" + fields[6];
    }

    public static int ReadNiceInstallment(string? message)
    {
        var data = message ?? "";
        var fields = data.Split('\u001C');
        // The marker is read only when the text has six or fewer separated fields.
        var raw = fields.Length > 6
            ? fields[6]
            : Regex.Match(data, @"pcp-installment=(\d{2})").Groups[1].Value;
        // Non-numeric values or values outside 2–36 yield 0, so "01" reads as a lump sum.
        return int.TryParse(raw, out var months) && months is >= 2 and <= 36 ? months : 0;
    }

    /// <summary>
    /// Both delegates are StdCall and the byte arrays are passed as buffers that the module fills.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int ConvertSignature(int type, byte[] path, byte[] output);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int RequestSignature(byte[] output);
}

/// <summary>
/// Reserves a uniquely named .bmp path under a "pcp-sign" temp folder, writing bytes only when
/// given, and deletes it on Dispose.
/// </summary>
public sealed class CardSignatureFile : IDisposable
{
    public string Path { get; }

    public CardSignatureFile(byte[]? bitmap = null)
    {
        var folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "pcp-sign");
        Directory.CreateDirectory(folder);
        Path = System.IO.Path.Combine(folder, Guid.NewGuid().ToString("N") + ".bmp");
        if (bitmap is not null) File.WriteAllBytes(Path, bitmap);
    }

    public void Dispose()
    {
        // IO and access errors are swallowed so Dispose never throws; the file may then remain.
        try { if (File.Exists(Path)) File.Delete(Path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
