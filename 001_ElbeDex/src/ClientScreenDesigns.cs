/*
 * Holds the per-screen slide designs shown on client screens, which are stored as a snapshot with
 * five slide lists (Login, Lock, Reserved, TeamRoomLock, TeamRoomOpen). ResolveScreen maps seat
 * state to a screen key, Select reads that key's list, and Set writes it. PreserveMissing merges
 * an incoming snapshot over the stored one, and TryValidate checks sizes and fields before saving.
 * An unlimited duration travels as 0 seconds in the API but is stored as MaxDurationSeconds with
 * Unlimited set. BuildSandboxDocument wraps slide HTML in a sandboxed iframe page with a
 * restrictive CSP and an auto-zoom script.
 */
using System.Net;
using System.Reflection;

namespace ElbeDex;

public static class ClientScreenDesigns
{
    /// <summary>
    /// Limit per screen list, not across all screens.
    /// </summary>
    public const int MaxSlides = 20;
    public const int MaxHtmlLength = 250_000;
    public const int MaxTotalHtmlLength = 1_000_000;
    /// <summary>
    /// Sentinel value: 0 means the slide stays shown with no time limit; it is never stored as
    /// DurationSeconds.
    /// </summary>
    public const int UnlimitedDurationSeconds = 0;
    public const int MaxDurationSeconds = 300;
    /// <summary>
    /// Lazy builds the map once on first use. Each key loads its embedded HTML resource, and
    /// BuildTemplate supplies the markup when the resource is absent.
    /// </summary>
    private static readonly Lazy<Dictionary<string, string>> BuiltinTemplates = new(() => new[] { "login", "food", "guide", "lock", "reserved", "teamRoomLock", "teamRoomOpen" }
        .ToDictionary(key => key, key =>
        {
            using var stream = typeof(ClientScreenDesigns).Assembly.GetManifestResourceStream($"ElbeDex.Assets.ClientScreens.{key}.html");
            if (stream == null) return BuildTemplate(key);
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }));

    /// <summary>
    /// Zooms oversized pages to fit the viewport. It measures the body plus its children and
    /// grandchildren, skipping positioned media and empty non-media boxes, and keeps the widest
    /// item that exceeds the viewport in both dimensions. Example at 1280x720 with an item of
    /// 2560x1600: scale 0.5 gives a height of 800, which is within 1.6×720, so the scale becomes
    /// 0.5×720/800 = 0.45. A scale below 0.3 is not applied. A zoom set by the page itself is left
    /// alone. The fit runs on load, after 1s, once fonts are ready, and on resize.
    /// </summary>
    private const string FitOversizedPageScript = "<script>(function(){var root=document.documentElement,zoomed=false;function fit(){var body=document.body;if(!body)return;if(zoomed){root.style.zoom='';zoomed=false}else if(root.style.zoom)return;var width=0,height=0;[body].concat(Array.from(body.querySelectorAll(':scope>*,:scope>*>*'))).forEach(function(item){var style=getComputedStyle(item),media=/^(img|video|canvas|svg)$/i.test(item.tagName);if(item!==body&&(media?/absolute|fixed/.test(style.position):!item.textContent.trim()&&!item.querySelector('img,video,canvas,svg')))return;var box=item.getBoundingClientRect(),w=Math.min(box.width,parseFloat(style.width)||box.width),h=Math.min(box.height,parseFloat(style.height)||box.height);if(w>innerWidth&&h>innerHeight){width=Math.max(width,w);height=Math.max(height,h)}});if(!width)return;var scale=innerWidth/width,fitted=height*scale;if(fitted>innerHeight&&fitted<=innerHeight*1.6)scale*=innerHeight/fitted;if(scale>=.3){root.style.transition='none';root.style.zoom=scale;zoomed=true}}addEventListener('load',function(){setTimeout(fit);setTimeout(fit,1000);if(document.fonts)document.fonts.ready.then(fit)});addEventListener('resize',fit)})()</script>";

    /// <summary>
    /// Accepts 0 (unlimited) or 3 to 300 seconds, so 1 and 2 are rejected.
    /// </summary>
    public static bool IsValidDuration(int seconds) => seconds == UnlimitedDurationSeconds || seconds is >= 3 and <= MaxDurationSeconds;

    /// <summary>
    /// Unlimited slides store 300 seconds so that they still pass TryValidate's 3–300 range check.
    /// </summary>
    public static ClientScreenSlideSnapshot CreateSlide(
        string title, string kind, string html, string? assetId, string? fileName, string? contentType, int displaySeconds) =>
        displaySeconds == UnlimitedDurationSeconds
            ? new(title, kind, html, assetId, fileName, contentType, MaxDurationSeconds, Unlimited: true)
            : new(title, kind, html, assetId, fileName, contentType, displaySeconds, Unlimited: false);

    /// <summary>
    /// Reverses CreateSlide, returning 0 for an unlimited slide.
    /// </summary>
    public static int DisplayDuration(ClientScreenSlideSnapshot slide) =>
        slide.Unlimited == true ? UnlimitedDurationSeconds : slide.DurationSeconds;

    /// <summary>
    /// A null Unlimited marks a slide whose payload did not carry the flag. Such a slide takes the
    /// stored slide whose other fields are all equal, so its flag is not lost. Slides without a
    /// match, or matching a stored slide that also has a null flag, stay unchanged.
    /// </summary>
    private static List<ClientScreenSlideSnapshot>? PreserveUnlimited(
        List<ClientScreenSlideSnapshot>? existing, List<ClientScreenSlideSnapshot>? incoming)
    {
        if (incoming == null || existing == null || !incoming.Any(slide => slide?.Unlimited is null))
            return incoming;

        return incoming
            .Select(slide => slide is { Unlimited: null } && existing.FirstOrDefault(old =>
                old is not null && old with { Unlimited = null } == slide) is { Unlimited: not null } old
                    ? old
                    : slide)
            .ToList();
    }

    /// <summary>
    /// Compares the count of unlimited slides screen by screen, with a null list counting as 0.
    /// SlideLists always yields five lists in the same order, so Zip pairs like screens.
    /// </summary>
    public static bool AreUnlimitedSlidesStored(
        ClientScreenDesignsSnapshot saved, ClientScreenDesignsSnapshot? stored) =>
        SlideLists(saved).Zip(SlideLists(stored))
            .All(pair => (pair.Item1?.Count(slide => slide.Unlimited == true) ?? 0)
                == (pair.Item2?.Count(slide => slide.Unlimited == true) ?? 0));

    public static bool HasUnlimitedSlides(ClientScreenDesignsSnapshot? designs) =>
        new[] { designs?.Login, designs?.Lock, designs?.Reserved, designs?.TeamRoomLock, designs?.TeamRoomOpen }
        .Any(list => list?.Any(slide => slide.Unlimited == true) == true);

    /// <summary>
    /// When a seat-images flag is set, the login, lock and reserved screens return null. Any
    /// unknown key falls to the login list.
    /// </summary>
    public static List<ClientScreenSlideSnapshot>? Select(ClientScreenDesignsSnapshot? designs, string screen) => screen switch
    {
        "lock" => designs?.LockUseSeatImages == true ? null : designs?.Lock,
        "reserved" => designs?.ReservedUseSeatImages == true ? null : designs?.Reserved,
        "teamRoomLock" => designs?.TeamRoomLock,
        "teamRoomOpen" => designs?.TeamRoomOpen,
        _ => designs?.LoginUseSeatImages == true ? null : designs?.Login
    };

    /// <summary>
    /// Order decides precedence: locked beats reserved, which beats team-room states. A locked and
    /// reserved seat gets "lock".
    /// </summary>
    public static string ResolveScreen(bool locked, bool reserved, bool teamRoomSeat, bool teamRoomLocked) =>
        locked ? "lock" : reserved ? "reserved" : teamRoomLocked ? "teamRoomLock" : teamRoomSeat ? "teamRoomOpen" : "login";

    /// <summary>
    /// Clearing the matching UseSeatImages flag makes Select return the newly set slides instead of
    /// null.
    /// </summary>
    public static ClientScreenDesignsSnapshot Set(ClientScreenDesignsSnapshot? designs, string screen, List<ClientScreenSlideSnapshot>? slides)
    {
        designs ??= new ClientScreenDesignsSnapshot(null, null, null);
        return screen switch
        {
            "lock" => designs with { Lock = slides, LockUseSeatImages = false },
            "reserved" => designs with { Reserved = slides, ReservedUseSeatImages = false },
            "teamRoomLock" => designs with { TeamRoomLock = slides },
            "teamRoomOpen" => designs with { TeamRoomOpen = slides },
            _ => designs with { Login = slides, LoginUseSeatImages = false }
        };
    }

    /// <summary>
    /// A null incoming list keeps the stored list. A non-null list, even an empty one, replaces it
    /// after its unlimited flags are restored.
    /// </summary>
    public static ClientScreenDesignsSnapshot? PreserveMissing(
        ClientScreenDesignsSnapshot? existing, ClientScreenDesignsSnapshot? incoming) =>
        incoming is null
            ? existing
            : incoming with
            {
                Login = PreserveUnlimited(existing?.Login, incoming.Login) ?? existing?.Login,
                Lock = PreserveUnlimited(existing?.Lock, incoming.Lock) ?? existing?.Lock,
                Reserved = PreserveUnlimited(existing?.Reserved, incoming.Reserved) ?? existing?.Reserved,
                TeamRoomLock = PreserveUnlimited(existing?.TeamRoomLock, incoming.TeamRoomLock) ?? existing?.TeamRoomLock,
                TeamRoomOpen = PreserveUnlimited(existing?.TeamRoomOpen, incoming.TeamRoomOpen) ?? existing?.TeamRoomOpen
            };

    /// <summary>
    /// Compares counts only. A null list and an empty list differ here, because null?.Count is null
    /// and not 0.
    /// </summary>
    public static bool AreTeamRoomScreensStored(ClientScreenDesignsSnapshot? saved, ClientScreenDesignsSnapshot? stored)
    {
        return saved?.TeamRoomLock?.Count == stored?.TeamRoomLock?.Count
            && saved?.TeamRoomOpen?.Count == stored?.TeamRoomOpen?.Count;
    }

    public static bool TryValidate(ClientScreenDesignsSnapshot? designs, out string error)
    {
        error = "";
        // A long total guards against overflow when summing up to 100 lengths of 250,000
        // characters each.
        var totalLength = 0L;
        foreach (var list in new[] { designs?.Login, designs?.Lock, designs?.Reserved, designs?.TeamRoomLock, designs?.TeamRoomOpen })
        {
            if (list == null) continue;
            if (list.Count > MaxSlides) { error = $"화면별 슬라이드는 {MaxSlides}개까지 등록할 수 있습니다."; return false; }
            foreach (var item in list)
            {
                // Unlimited slides pass the range check because they hold 300, not 0.
                if (item?.Title == null || item.Title.Length > 100
                    || item.DurationSeconds is < 3 or > MaxDurationSeconds
                    || item.Kind is not ("html" or "image")
                    || item.Html == null || item.Html.Length > MaxHtmlLength)
                { error = "슬라이드 제목은 100자, 표시 시간은 3~300초(0초는 무제한), HTML은 250,000자 이내로 입력해 주세요."; return false; }
                if (item.FileName?.Length > 260 || item.ContentType?.Length > 100 || item.AssetId?.Length > 120)
                { error = "슬라이드 파일 정보가 너무 깁니다. 이미지를 다시 등록해 주세요."; return false; }
                // Image slides need a non-blank asset id made only of ASCII letters, digits, '-'
                // or '_', plus a supported content type.
                if (item.Kind == "image" && (string.IsNullOrWhiteSpace(item.AssetId)
                    || item.AssetId.Length > 120
                    || item.AssetId.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '_'))
                    || !ClientLoginImageDefaults.IsSupportedContentType(item.ContentType)))
                { error = "이미지 파일을 먼저 등록해 주세요."; return false; }
                if (item.Kind == "html" && string.IsNullOrWhiteSpace(item.Html)) { error = "HTML 내용을 입력해 주세요."; return false; }
                // Html length counts toward the total for image slides too.
                totalLength += item.Html.Length;
            }
        }
        if (totalLength > MaxTotalHtmlLength)
        { error = "전체 HTML 용량은 1,000,000자 이내로 등록해 주세요."; return false; }
        return true;
    }

    /// <summary>
    /// HtmlEncode keeps quotes in the page from ending the srcdoc attribute. Because sandbox allows
    /// scripts but not same-origin, the slide runs in an opaque origin.
    /// </summary>
    public static string BuildSandboxDocument(string html) =>
        "<!doctype html><html><body style=\"margin:0;overflow:hidden;background:#0a0e26\">" +
        $"<iframe title=\"화면 디자인\" scrolling=\"no\" sandbox=\"allow-scripts\" " +
        $"style=\"display:block;border:0;width:100vw;height:100vh\" srcdoc=\"{WebUtility.HtmlEncode(BuildSandboxPage(html))}\"></iframe>" +
        "</body></html>";

    /// <summary>
    /// The CSP lets inline script and style run but blocks fetches, frames, forms and base changes.
    /// Images, fonts and media may come from data or https sources.
    /// </summary>
    public static string BuildSandboxPage(string html)
    {
        const string csp = "default-src 'none'; img-src data: https:; style-src 'unsafe-inline' https:; script-src 'unsafe-inline'; font-src data: https:; media-src data: https:; connect-src 'none'; frame-src 'none'; form-action 'none'; base-uri 'none'";
        // The fit script comes before the slide HTML. The overflow-hiding style comes after it so
        // it wins over page rules of equal importance.
        return "<!doctype html><meta charset=\"utf-8\">" +
            $"<meta name=\"referrer\" content=\"no-referrer\"><meta http-equiv=\"Content-Security-Policy\" content=\"{csp}\">" +
            "<style>html,body{margin:0;width:100%;height:100%}body{background:#0a0e26;color:white}</style>" +
            FitOversizedPageScript + html +
            "<style>html,body{overflow:hidden!important}*::-webkit-scrollbar{display:none!important}</style>";
    }

    /// <summary>
    /// The login screen gets three template slides. Every other key gets one, with a title picked
    /// by key. All defaults use 7 seconds and a null Unlimited flag.
    /// </summary>
    public static List<ClientScreenSlideSnapshot> Defaults(string screen) => screen == "login"
        ? new()
        {
            new("비밀번호 변경 안내", "html", Template("login"), "", "", "", 7, null),
            new("상품 주문 안내", "html", Template("food"), "", "", "", 7, null),
            new("매장 이용 안내", "html", Template("guide"), "", "", "", 7, null)
        }
        : new() { new(screen == "lock" ? "화면 잠금" : screen is "teamRoomLock" or "teamRoomOpen" ? "팀룸 이용 안내" : "예약된 좌석", "html", Template(screen), "", "", "", 7, null) };

    /// <summary>
    /// Unknown screen keys fall back to the login template.
    /// </summary>
    public static string Template(string screen) =>
        BuiltinTemplates.Value.TryGetValue(screen, out var template) ? template : BuiltinTemplates.Value["login"];

    private static string BuildTemplate(string screen)
    {
        // The team-room keys have no case here and get the login design.
        var (tag, title, body, symbol, accent) = screen switch
        {
            "food" => ("FOOD & DRINK", "맛있는 한 판의 여유", "게임 중에도 간편하게<br>상품 주문 메뉴를 이용해 보세요.", "🍜", "#FF9D4D"),
            "guide" => ("PLAY YOUR WAY", "즐거운 플레이의 시작", "이용 요금과 PC 사양은 아래에서 확인하고<br>궁금한 점은 카운터에 문의해 주세요.", "🎮", "#3DDC97"),
            "lock" => ("SCREEN LOCK", "잠시 자리를 비우셨나요?", "소중한 이용 정보를 안전하게 지키고 있어요.<br>오른쪽에 비밀번호를 입력하면 잠금이 해제됩니다.", "🔒", "#9C8CFF"),
            "reserved" => ("RESERVED SEAT", "예약된 좌석입니다", "예약 고객님을 기다리고 있습니다.<br>이용을 원하시면 카운터에 문의해 주세요.", "✦", "#34D6FF"),
            _ => ("SAFE & SMART LOGIN", "안전하게 로그인하고<br>즐겁게 시작하세요", "회원 로그인 또는 비회원 이용을 선택해 주세요.<br>개인정보는 안전하게 보호됩니다.", "🛡", "#9C8CFF")
        };
        // The triple-$ raw string keeps single CSS braces literal while {{{…}}} interpolates. The
        // body value is inserted as markup, so its <br> tags render.
        return $$$"""
<!doctype html><html lang="ko"><head><meta charset="utf-8"><style>
*{box-sizing:border-box}html,body{margin:0;width:100%;height:100%;overflow:hidden}body{font-family:'Malgun Gothic',sans-serif;color:#f5f7ff;background:radial-gradient(ellipse at 90% 20%,{{{accent}}}44,transparent 65%),radial-gradient(ellipse at 0% 100%,#34d6ff22,transparent 60%),#0a0e26}.wrap{height:100%;padding:6%;display:flex;align-items:center;gap:3%}.copy{flex:1;min-width:0}.tag{display:inline-block;padding:10px 16px;border:1px solid #ffffff26;border-radius:30px;background:#ffffff0d;letter-spacing:2px;font-size:clamp(10px,1.2vw,17px);color:{{{accent}}}}h1{font-size:clamp(24px,4.2vw,64px);letter-spacing:-2px;line-height:1.2;margin:28px 0 20px}p{font-size:clamp(12px,1.8vw,24px);line-height:1.7;color:#b5bdd6}.symbol{width:30%;aspect-ratio:1;display:grid;place-items:center;font-size:clamp(64px,12vw,180px);border:1px solid #ffffff18;border-radius:30%;background:linear-gradient(135deg,#3e8bff22,{{{accent}}}55);box-shadow:0 20px 80px #0005;animation:float 4s ease-in-out infinite}.steps{display:flex;gap:12px;margin-top:40px}.steps span{padding:14px 18px;background:#ffffff0b;border:1px solid #ffffff18;border-radius:16px;font-size:clamp(10px,1.2vw,17px)}@keyframes float{50%{transform:translateY(-10px) rotate(-3deg)}}
</style></head><body><div class="wrap"><div class="copy"><span class="tag">● {{{tag}}}</span><h1>{{{title}}}</h1><p>{{{body}}}</p><div class="steps"><span>01 · 이용 방법 선택</span><span>02 · 로그인</span><span>03 · 플레이 시작</span></div></div><div class="symbol">{{{symbol}}}</div></div></body></html>
""";
    }

    /// <summary>
    /// The order must match the list order used in TryValidate and HasUnlimitedSlides. A null
    /// snapshot still yields five null entries.
    /// </summary>
    internal static IEnumerable<List<ClientScreenSlideSnapshot>?> SlideLists(ClientScreenDesignsSnapshot? designs) =>
        [designs?.Login, designs?.Lock, designs?.Reserved, designs?.TeamRoomLock, designs?.TeamRoomOpen];
}
