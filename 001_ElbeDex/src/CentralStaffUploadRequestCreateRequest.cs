namespace ElbeDex;

/// <summary>
/// 중앙서버 앱 또는 원격 제어 명령으로 QR 업로드 요청을 등록할 때 사용하는 그릇입니다.
/// </summary>
public sealed record CentralStaffUploadRequestCreateRequest(
    string StoreId,
    string StoreName,
    string StaffName,
    string PhoneNumber,
    string StaffPassword,
    bool RequireContract,
    bool RequireHealthCertificate,
    bool UseElectronicContract,
    string ContractBodyText,
    int ExpireDays = 7,
    string EmployerSignatureImageBase64 = "");
