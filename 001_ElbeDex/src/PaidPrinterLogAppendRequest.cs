namespace ElbeDex
{
    /// <summary>
    /// 유료 프린터 로그에 한 줄을 추가할 때 넘기는 요청 값.
    /// </summary>
    public sealed record PaidPrinterLogAppendRequest(
        string Kind,
        string OrderId,
        string PcNumber,
        string MemberId,
        string CustomerName,
        string PrinterName,
        string DocumentName,
        int PageCount,
        int CopyCount,
        int TotalAmount,
        string PaymentMethod,
        string Message);
}
