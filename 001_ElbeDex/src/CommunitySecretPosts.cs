/*
 * Korean display texts; DeniedMessage opens with the MaskedTitle sentence and then adds more.
 */
namespace ElbeDex;

public static class CommunitySecretPosts
{
    public const string MaskedTitle = "비밀글입니다.";
    public const string DeniedMessage = "비밀글입니다. 글쓴이와 관리자만 볼 수 있습니다.";
}
