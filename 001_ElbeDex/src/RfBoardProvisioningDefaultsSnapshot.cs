using System.Collections.Generic;

namespace ElbeDex;

/// <summary>
/// 보드 최초 설정에 필요한 서버 측 기본값을 전달하는 읽기 전용 스냅숏입니다.
/// </summary>
/// <param name="ServerHost">보드 초기화에 사용할 PC 서버 주소입니다.</param>
/// <param name="ServerPort">보드 초기화에 사용할 PC 서버 포트입니다.</param>
/// <param name="FirmwareVersion">서버가 제공하는 RF 보드 펌웨어 버전입니다.</param>
/// <param name="AvailablePorts">현재 PC에서 연결 가능한 시리얼 포트 목록입니다.</param>
public sealed record RfBoardProvisioningDefaultsSnapshot(
    string ServerHost,
    int ServerPort,
    string FirmwareVersion,
    IReadOnlyList<RfSerialPortSnapshot> AvailablePorts);
