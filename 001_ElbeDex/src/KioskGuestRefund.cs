using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Npgsql;

namespace ElbeDex;

/// <summary>
/// キオスク用の非会員クーポン返金処理の入力値。
/// </summary>
public sealed record KioskGuestRefundFinishRequest(
	string ReservationId,
	string CouponId,
	bool Succeeded,
	int CashDispensedAmount = 0,
	int CashUndispensedAmount = 0,
	string Detail = "",
	bool RestoreCoupon = false,
	bool ResultUnknown = false,
	bool CashAmountUnconfirmed = false,
	string GuestNumber = "",
	string MemberId = "");

/// <summary>
/// キオスク用の非会員クーポン返金処理の結果。
/// </summary>
public sealed record KioskGuestRefundFinishResult(
	bool Ok,
	bool Restored = false,
	bool WasCommitted = false);
