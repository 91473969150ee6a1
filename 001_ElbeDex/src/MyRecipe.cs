/*
 * Two status enums; None and Ok are each 0, so each is its enum's default.
 */
namespace ElbeDex;

public enum MyRecipeListErrorKinds
{
    None,
    Network,
    Unauthorized,
    NotSupported,
    RateLimited,
    Server,
    Invalid
}

public enum MyRecipeThumbnailStatus
{
    Ok,
    Missing,
    Retry,
    RateLimited
}
