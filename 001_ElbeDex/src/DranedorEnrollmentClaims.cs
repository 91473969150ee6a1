/*
 * Immutable record with value equality, holding a store id, actor, nonce and expiry time.
 */
namespace ElbeDex;

public sealed record DranedorEnrollmentClaims(string StoreId, string Actor, string Nonce, DateTime ExpiresAtUtc);
