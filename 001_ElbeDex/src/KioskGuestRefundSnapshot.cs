using System;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Npgsql;

namespace ElbeDex;

/// <summary>非会員クーポン返金のキオスク購入スナップショット。</summary>
public sealed record KioskGuestRefundSnapshot(
	string Status,
	string Message,
	int FailedAttempts = 0,
	int MaxFailedAttempts = 5,
	string GuestNumber = "",
	string CouponId = "",
	string PlanName = "",
	int GrantedMinutes = 0,
	int Price = 0,
	string PaymentMethod = "",
	string PurchasedAtLocal = "",
	string ApprovalNumber = "",
	string CardName = "",
	string CardMaskedNumber = "",
	string SeatNumber = "",
	string ReservationId = "",
	string ReservationExpiresAtUtc = "",
	string CanceledAtLocal = "")
{
	/// <summary>返金処理を呼べる状態か。</summary>
	public bool IsRefundable => string.Equals(Status, "refundable", StringComparison.Ordinal);
}
