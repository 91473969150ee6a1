/*
 * Synchronous client calls to a counter server over HTTP, covering kiosk cash events and device
 * status, seat layouts and their database backups, product catalog backups, room immediate entry,
 * and member profile edits. Every method goes through the shared Send helper and blocks on the
 * async HttpClient call with GetAwaiter().GetResult(), reading JSON bodies with SerializerOptions.
 * On failure, some methods simply call EnsureSuccessStatusCode. Others read the error body into an
 * InvalidOperationException message, and specific Conflict or NotFound responses become typed
 * exceptions or a null result. The two product restore methods clear the product catalog cache
 * once the server has returned a result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace ElbeDex
{
    public sealed partial class CounterServerClient
    {
        /// <summary>
        /// A null sequence counts as empty and null items are dropped, so [a, null, b] posts two
        /// events. When nothing is left, no request is sent and 0 is returned.
        /// </summary>
        public int SubmitKioskCashEvents(IEnumerable<KioskCashEventSnapshot> events)
        {
            var eventList = (events ?? Array.Empty<KioskCashEventSnapshot>()).Where(item => item != null).ToList();
            if (eventList.Count == 0)
            {
                return 0;
            }

            using var response = Send(client => client.PostAsJsonAsync("api/kiosk-cash-events", eventList, SerializerOptions).GetAwaiter().GetResult());
            response.EnsureSuccessStatusCode();
            // Returns the server's SavedCount, or 0 when the body deserializes to null.
            return response.Content.ReadFromJsonAsync<KioskCashEventSubmitResult>(SerializerOptions).GetAwaiter().GetResult()?.SavedCount ?? 0;
        }

        /// <summary>
        /// The request object is posted as given, and the server does the filtering and paging.
        /// </summary>
        public KioskCashEventQueryResult QueryKioskCashEvents(KioskCashEventQueryRequest request)
        {
            using var response = Send(client => client.PostAsJsonAsync("api/kiosk-cash-events/query", request, SerializerOptions).GetAwaiter().GetResult());
            response.EnsureSuccessStatusCode();
            // When the body is null, this builds an empty result that echoes the requested paging.
            // Page is at least 1, and a page size of zero or less becomes 50 before clamping to
            // 1..200. So Page 0 with PageSize 500 gives page 1 and size 200, with the other counts
            // zero.
            return response.Content.ReadFromJsonAsync<KioskCashEventQueryResult>(SerializerOptions).GetAwaiter().GetResult()
                ?? new KioskCashEventQueryResult(Array.Empty<KioskCashEventSnapshot>(), 0, Math.Max(1, request.Page), Math.Clamp(request.PageSize <= 0 ? 50 : request.PageSize, 1, 200), 0, 0);
        }

        public KioskCashDeviceStatusSnapshot LoadKioskCashDeviceStatus(string kioskId)
        {
            // The id is normalized with a limit argument of 80 before it is checked or sent.
            var normalizedKioskId = InputSecurity.NormalizeIdentifier(kioskId, 80);
            // A blank id after normalization returns an empty status snapshot and makes no
            // request.
            if (string.IsNullOrWhiteSpace(normalizedKioskId))
            {
                return new KioskCashDeviceStatusSnapshot(string.Empty, Array.Empty<KioskCashDenominationStatusSnapshot>(), Array.Empty<KioskCashDenominationStatusSnapshot>(), 0, 0, string.Empty, string.Empty);
            }

            // The normalized id is escaped because it goes into the query string.
            using var response = Send(client => client.GetAsync("api/kiosk-cash-devices/status?kioskId=" + Uri.EscapeDataString(normalizedKioskId)).GetAwaiter().GetResult());
            response.EnsureSuccessStatusCode();
            // The fallback snapshot keeps the normalized id, so the caller can still tell which
            // kiosk was asked for.
            return response.Content.ReadFromJsonAsync<KioskCashDeviceStatusSnapshot>(SerializerOptions).GetAwaiter().GetResult()
                ?? new KioskCashDeviceStatusSnapshot(normalizedKioskId, Array.Empty<KioskCashDenominationStatusSnapshot>(), Array.Empty<KioskCashDenominationStatusSnapshot>(), 0, 0, string.Empty, string.Empty);
        }

        /// <summary>
        /// A failed adjustment throws InvalidOperationException built from the status code and the
        /// server's error text. On success it returns the events the server produced, or an empty
        /// list when the body is null.
        /// </summary>
        public IReadOnlyList<KioskCashEventSnapshot> SubmitKioskCashAdjustment(KioskCashAdjustmentRequest request)
        {
            using var response = Send(client => client.PostAsJsonAsync("api/kiosk-cash-devices/adjust", request, SerializerOptions).GetAwaiter().GetResult());
            if (!response.IsSuccessStatusCode)
            {
                var errorText = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                throw new InvalidOperationException(CreateServerErrorMessage($"키오스크 현금 수량 조정 요청이 HTTP {(int)response.StatusCode}로 실패했습니다.", errorText));
            }

            return response.Content.ReadFromJsonAsync<List<KioskCashEventSnapshot>>(SerializerOptions).GetAwaiter().GetResult() ?? new List<KioskCashEventSnapshot>();
        }

        public void SaveSeatLayouts(IEnumerable<SeatLayoutSnapshot> seats)
        {
            // Each seat is normalized before transfer, and a null sequence makes Select throw
            // before anything is sent.
            var snapshotList = seats.Select(NormalizeSeatLayoutForTransfer).ToList();
            // PC numbers are registered with RemoteControlDefaults before the PUT, so they stay
            // registered even if the server then rejects the save.
            RemoteControlDefaults.RegisterConfiguredSeats(snapshotList.Select(seat => seat.PcNumber));
            using var response = Send(client => client.PutAsJsonAsync("api/seats", snapshotList, SerializerOptions).GetAwaiter().GetResult());
            if (!response.IsSuccessStatusCode)
            {
                var errorText = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                var message = CreateServerErrorMessage($"좌석 상태 저장이 HTTP {(int)response.StatusCode}로 실패했습니다.", errorText);
                // A Conflict becomes SeatLayoutSaveConflictException carrying the "guard" property
                // taken from the error body. Any other failure becomes a plain
                // InvalidOperationException.
                if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
                {
                    throw new SeatLayoutSaveConflictException(
                        message,
                        ExtractServerResponseProperty(errorText, "guard"));
                }

                throw new InvalidOperationException(message);
            }
        }

        public IReadOnlyList<SeatLayoutDatabaseBackupInfo> ListSeatLayoutDatabaseBackups()
        {
            // Listing passes a 20-second span to Send, and a null result yields an empty list
            // instead of null.
            using var response = Send(client => client.GetAsync("api/seats/backups").GetAwaiter().GetResult(), TimeSpan.FromSeconds(20));
            response.EnsureSuccessStatusCode();
            var result = response.Content.ReadFromJsonAsync<SeatLayoutDatabaseBackupListResult>(SerializerOptions).GetAwaiter().GetResult();
            return result?.Backups ?? new List<SeatLayoutDatabaseBackupInfo>();
        }

        /// <summary>
        /// Preview passes a 2-minute span to Send. On failure the raw error body is appended to the
        /// message when it is not blank.
        /// </summary>
        public SeatLayoutDatabasePreviewResult PreviewSeatLayoutsFromBackup(string backupDatabasePath)
        {
            var request = new SeatLayoutDatabasePreviewRequest(backupDatabasePath);
            using var response = Send(client => client.PostAsJsonAsync("api/seats/preview-backup", request, SerializerOptions).GetAwaiter().GetResult(), TimeSpan.FromMinutes(2));
            if (!response.IsSuccessStatusCode)
            {
                var errorText = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(errorText)
                    ? "좌석 데이터베이스 미리보기에 실패했습니다."
                    : "좌석 데이터베이스 미리보기에 실패했습니다. " + errorText);
            }

            // A null preview body throws instead of returning a default, so callers always get a
            // real result or an exception.
            return response.Content.ReadFromJsonAsync<SeatLayoutDatabasePreviewResult>(SerializerOptions).GetAwaiter().GetResult()
                ?? throw new InvalidOperationException("서버가 좌석 데이터베이스 미리보기 결과를 반환하지 않았습니다.");
        }

        /// <summary>
        /// preserveCurrentRuntime defaults to true and is sent to the server inside the request.
        /// The call passes a 5-minute span to Send.
        /// </summary>
        public SeatLayoutDatabaseRestoreResult RestoreSeatLayoutsFromBackup(string backupDatabasePath, bool preserveCurrentRuntime = true)
        {
            var request = new SeatLayoutDatabaseRestoreRequest(backupDatabasePath, preserveCurrentRuntime);
            using var response = Send(client => client.PostAsJsonAsync("api/seats/restore-from-backup", request, SerializerOptions).GetAwaiter().GetResult(), TimeSpan.FromMinutes(5));
            if (!response.IsSuccessStatusCode)
            {
                var errorText = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(errorText)
                    ? "좌석 데이터베이스 복구에 실패했습니다."
                    : "좌석 데이터베이스 복구에 실패했습니다. " + errorText);
            }

            // As with preview, a missing restore result is reported as an exception.
            return response.Content.ReadFromJsonAsync<SeatLayoutDatabaseRestoreResult>(SerializerOptions).GetAwaiter().GetResult()
                ?? throw new InvalidOperationException("서버가 좌석 데이터베이스 복구 결과를 반환하지 않았습니다.");
        }

        /// <summary>
        /// Same shape as the seat backup listing, but for the product catalog: 20-second span and
        /// an empty list on a null result.
        /// </summary>
        public IReadOnlyList<ProductDatabaseBackupInfo> ListProductDatabaseBackups()
        {
            using var response = Send(client => client.GetAsync("api/product-catalog/backups").GetAwaiter().GetResult(), TimeSpan.FromSeconds(20));
            response.EnsureSuccessStatusCode();
            var result = response.Content.ReadFromJsonAsync<ProductDatabaseBackupListResult>(SerializerOptions).GetAwaiter().GetResult();
            return result?.Backups ?? new List<ProductDatabaseBackupInfo>();
        }

        /// <summary>
        /// Product backup preview follows the seat preview pattern, with a 2-minute span and the
        /// error body appended when present.
        /// </summary>
        public ProductDatabasePreviewResult PreviewProductDatabaseBackup(string backupDatabasePath)
        {
            var request = new ProductDatabasePreviewRequest(backupDatabasePath);
            using var response = Send(client => client.PostAsJsonAsync("api/product-catalog/preview-backup", request, SerializerOptions).GetAwaiter().GetResult(), TimeSpan.FromMinutes(2));
            if (!response.IsSuccessStatusCode)
            {
                var errorText = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(errorText)
                    ? "상품정보 백업 미리보기에 실패했습니다."
                    : "상품정보 백업 미리보기에 실패했습니다. " + errorText);
            }

            return response.Content.ReadFromJsonAsync<ProductDatabasePreviewResult>(SerializerOptions).GetAwaiter().GetResult()
                ?? throw new InvalidOperationException("서버가 상품정보 백업 미리보기 결과를 반환하지 않았습니다.");
        }

        /// <summary>
        /// Restores one product by id from the given backup file, passing a 5-minute span to Send.
        /// </summary>
        public ProductDatabaseRestoreResult RestoreSingleProductFromBackup(string backupDatabasePath, string productId)
        {
            var request = new ProductDatabaseRestoreSingleRequest(backupDatabasePath, productId);
            using var response = Send(client => client.PostAsJsonAsync("api/product-catalog/restore-single-from-backup", request, SerializerOptions).GetAwaiter().GetResult(), TimeSpan.FromMinutes(5));
            if (!response.IsSuccessStatusCode)
            {
                var errorText = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(errorText)
                    ? "상품정보 단건 복구에 실패했습니다."
                    : "상품정보 단건 복구에 실패했습니다. " + errorText);
            }

            var result = response.Content.ReadFromJsonAsync<ProductDatabaseRestoreResult>(SerializerOptions).GetAwaiter().GetResult()
                ?? throw new InvalidOperationException("서버가 상품정보 복구 결과를 반환하지 않았습니다.");
            // The cache is cleared only after a non-null result is read. A failed request or an
            // empty body throws first and leaves the cache untouched.
            InvalidateProductCatalogCache();
            return result;
        }

        /// <summary>
        /// restoreProductDisplaySettings defaults to true and travels in the request alongside the
        /// backup path.
        /// </summary>
        public ProductDatabaseRestoreResult RestoreAllProductsFromBackup(string backupDatabasePath, bool restoreProductDisplaySettings = true)
        {
            var request = new ProductDatabaseRestoreAllRequest(backupDatabasePath, restoreProductDisplaySettings);
            using var response = Send(client => client.PostAsJsonAsync("api/product-catalog/restore-all-from-backup", request, SerializerOptions).GetAwaiter().GetResult(), TimeSpan.FromMinutes(5));
            if (!response.IsSuccessStatusCode)
            {
                var errorText = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(errorText)
                    ? "상품정보 전체 복구에 실패했습니다."
                    : "상품정보 전체 복구에 실패했습니다. " + errorText);
            }

            var result = response.Content.ReadFromJsonAsync<ProductDatabaseRestoreResult>(SerializerOptions).GetAwaiter().GetResult()
                ?? throw new InvalidOperationException("서버가 상품정보 복구 결과를 반환하지 않았습니다.");
            // Clearing the cache here follows the same rule as the single restore: it happens only
            // on a successful, non-null result.
            InvalidateProductCatalogCache();
            return result;
        }

        public SeatLayoutSnapshot SaveSeatLayout(SeatLayoutSnapshot seat)
        {
            // The seat is normalized first, and its PC number is escaped because it becomes a path
            // segment.
            var safeSeat = NormalizeSeatLayoutForTransfer(seat);
            var encodedPcNumber = Uri.EscapeDataString(safeSeat.PcNumber);
            using var response = Send(client => client.PutAsJsonAsync("api/seats/" + encodedPcNumber, safeSeat, SerializerOptions).GetAwaiter().GetResult());
            response.EnsureSuccessStatusCode();
            // A body known to be empty would make JSON reading throw, so the normalized seat sent
            // is returned instead. An unknown length (null) still goes on to be read.
            if (response.Content.Headers.ContentLength == 0)
            {
                return safeSeat;
            }

            // When the server returns JSON null, the caller gets back the seat it sent.
            return response.Content.ReadFromJsonAsync<SeatLayoutSnapshot>(SerializerOptions).GetAwaiter().GetResult() ?? safeSeat;
        }

        public RoomImmediateEntryResult AllowRoomImmediateEntry(string spaceId, string spaceName)
        {
            // Null ids become empty strings before sending.
            var request = new RoomImmediateEntryRequest(spaceId ?? string.Empty, spaceName ?? string.Empty);
            using var response = Send(client => client.PostAsJsonAsync("api/rooms/immediate-entry", request, SerializerOptions).GetAwaiter().GetResult());
            response.EnsureSuccessStatusCode();
            // A null body becomes a failure result with an explanatory message and an empty seat
            // list.
            return response.Content.ReadFromJsonAsync<RoomImmediateEntryResult>(SerializerOptions).GetAwaiter().GetResult()
                ?? new RoomImmediateEntryResult(false, "즉시입장 처리 결과가 비어 있습니다.", new List<SeatLayoutSnapshot>());
        }

        public void SaveMembers(IEnumerable<MemberProfileSnapshot> members)
        {
            // The whole list is sent as is, without the per-member id normalization done by
            // SaveMemberCore.
            using var response = Send(client => client.PutAsJsonAsync("api/members", members.ToList(), SerializerOptions).GetAwaiter().GetResult());
            response.EnsureSuccessStatusCode();
        }

        public MemberProfileSnapshot SaveMember(MemberProfileSnapshot member)
        {
            // A plain save passes existingOnly = false, so no query string is added.
            return SaveMemberCore(member, false);
        }

        public MemberProfileSnapshot SaveExistingMember(MemberProfileSnapshot member)
        {
            // Passes existingOnly = true, which adds ?existingOnly=true to the request.
            return SaveMemberCore(member, true);
        }

        private MemberProfileSnapshot SaveMemberCore(MemberProfileSnapshot member, bool existingOnly)
        {
            // The id is normalized and must be non-blank, otherwise ArgumentException is thrown
            // before any request.
            var normalizedMemberId = InputSecurity.NormalizeMemberIdentifier(member.MemberId);
            if (string.IsNullOrWhiteSpace(normalizedMemberId))
            {
                throw new ArgumentException("Member id is required.", nameof(member));
            }

            // The with-expression builds a new record holding the normalized id, so the caller's
            // instance is not modified.
            var request = member with { MemberId = normalizedMemberId };
            var query = existingOnly ? "?existingOnly=true" : string.Empty;
            using var response = Send(client => client.PutAsJsonAsync("api/members/" + Uri.EscapeDataString(normalizedMemberId) + query, request, SerializerOptions).GetAwaiter().GetResult());
            // A Conflict whose body names a renamedTo id becomes MemberRenamedException(old id,
            // new id). A Conflict without that property falls through, and EnsureSuccessStatusCode
            // throws HttpRequestException.
            if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
            {
                var errorText = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                var renamedTo = ExtractServerResponseProperty(errorText, "renamedTo");
                if (!string.IsNullOrWhiteSpace(renamedTo))
                {
                    throw new MemberRenamedException(normalizedMemberId, renamedTo);
                }
            }

            response.EnsureSuccessStatusCode();
            // When the body is null, the normalized request copy is returned as the saved member.
            return response.Content.ReadFromJsonAsync<MemberProfileSnapshot>(SerializerOptions).GetAwaiter().GetResult() ?? request;
        }

        /// <summary>
        /// Registration returns null on NotFound and throws MemberAlreadyExistsException on
        /// Conflict. Otherwise it returns the server's member, or the normalized request when the
        /// body is null.
        /// </summary>
        public MemberProfileSnapshot? TryRegisterMember(MemberProfileSnapshot member)
        {
            var normalizedMemberId = InputSecurity.NormalizeMemberIdentifier(member.MemberId);
            if (string.IsNullOrWhiteSpace(normalizedMemberId))
            {
                throw new ArgumentException("Member id is required.", nameof(member));
            }

            var request = member with { MemberId = normalizedMemberId };
            using var response = Send(client => client.PostAsJsonAsync("api/members/register", request, SerializerOptions).GetAwaiter().GetResult());
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                return null;
            }

            if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
            {
                throw new MemberAlreadyExistsException(normalizedMemberId);
            }

            response.EnsureSuccessStatusCode();
            return response.Content.ReadFromJsonAsync<MemberProfileSnapshot>(SerializerOptions).GetAwaiter().GetResult() ?? request;
        }

        public MemberProfileSnapshot RequestMemberDeletion(string memberId, string reason)
        {
            var normalizedMemberId = InputSecurity.NormalizeMemberIdentifier(memberId);
            if (string.IsNullOrWhiteSpace(normalizedMemberId))
            {
                throw new ArgumentException("Member id is required.", nameof(memberId));
            }

            // A null reason is sent as an empty string. The normalized id is escaped into the path
            // before /deletion-request.
            var request = new MemberDeletionRequest(reason ?? string.Empty);
            using var response = Send(client => client.PostAsJsonAsync("api/members/" + Uri.EscapeDataString(normalizedMemberId) + "/deletion-request", request, SerializerOptions).GetAwaiter().GetResult());
            response.EnsureSuccessStatusCode();
            // A deletion request must return the member, so a null body throws.
            return response.Content.ReadFromJsonAsync<MemberProfileSnapshot>(SerializerOptions).GetAwaiter().GetResult()
                ?? throw new InvalidOperationException("The server did not return the deleted member.");
        }

        public MemberProfileSnapshot RenameMember(string memberId, string newMemberId)
        {
            var normalizedMemberId = InputSecurity.NormalizeMemberIdentifier(memberId);
            if (string.IsNullOrWhiteSpace(normalizedMemberId))
            {
                throw new ArgumentException("Member id is required.", nameof(memberId));
            }

            // Both the current and the new id are normalized and checked separately, and each has
            // its own ArgumentException parameter name.
            var normalizedNewMemberId = InputSecurity.NormalizeMemberIdentifier(newMemberId);
            if (string.IsNullOrWhiteSpace(normalizedNewMemberId))
            {
                throw new ArgumentException("New member id is required.", nameof(newMemberId));
            }

            var request = new MemberRenameRequest(normalizedNewMemberId);
            using var response = Send(client => client.PostAsJsonAsync("api/members/" + Uri.EscapeDataString(normalizedMemberId) + "/rename", request, SerializerOptions).GetAwaiter().GetResult());
            if (!response.IsSuccessStatusCode)
            {
                var errorText = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                var errorMessage = ExtractServerErrorMessage(errorText);
                // A NotFound with no extractable error message throws NotSupportedException. A
                // NotFound that does carry a message falls through to the generic
                // InvalidOperationException below.
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound && string.IsNullOrWhiteSpace(errorMessage))
                {
                    throw new NotSupportedException("디비서버가 회원 아이디 변경을 지원하지 않습니다. 디비서버를 먼저 업데이트해 주세요.");
                }

                // A Conflict whose body has a memberId property means the target id is taken, so
                // the exception names the new id, not the old one.
                if (response.StatusCode == System.Net.HttpStatusCode.Conflict && !string.IsNullOrWhiteSpace(ExtractServerResponseProperty(errorText, "memberId")))
                {
                    throw new MemberAlreadyExistsException(normalizedNewMemberId);
                }

                // Every other failure is wrapped with the HTTP status code and the server's error
                // text.
                throw new InvalidOperationException(CreateServerErrorMessage(
                    $"회원 아이디 변경 요청이 HTTP {(int)response.StatusCode}로 실패했습니다.",
                    errorText));
            }

            return response.Content.ReadFromJsonAsync<MemberProfileSnapshot>(SerializerOptions).GetAwaiter().GetResult()
                ?? throw new InvalidOperationException("The server did not return the renamed member.");
        }

        /// <summary>
        /// Sends an HTTP DELETE for the normalized, escaped id. The server must return the removed
        /// member, otherwise InvalidOperationException is thrown.
        /// </summary>
        public MemberProfileSnapshot PermanentlyDeleteMember(string memberId)
        {
            var normalizedMemberId = InputSecurity.NormalizeMemberIdentifier(memberId);
            if (string.IsNullOrWhiteSpace(normalizedMemberId))
            {
                throw new ArgumentException("Member id is required.", nameof(memberId));
            }

            using var response = Send(client => client.DeleteAsync("api/members/" + Uri.EscapeDataString(normalizedMemberId)).GetAwaiter().GetResult());
            response.EnsureSuccessStatusCode();
            return response.Content.ReadFromJsonAsync<MemberProfileSnapshot>(SerializerOptions).GetAwaiter().GetResult()
                ?? throw new InvalidOperationException("The server did not return the deleted member.");
        }
    }
}
