/*
 * An exception with a fixed message that carries an integer status and a delivery reason, which
 * defaults to None.
 */
using System;

namespace ElbeDex;

public sealed class CustomerAutomaticPushException(
    int status,
    CustomerPushDeliveryReason reason = CustomerPushDeliveryReason.None)
    : InvalidOperationException("자동 알림 전달 상태를 확인할 수 없습니다.")
{
    public int Status { get; } = status;
    public CustomerPushDeliveryReason Reason { get; } = reason;
}
