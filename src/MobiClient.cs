/*
 * Defines the request bodies sent to the server, maps server order status codes to display labels
 * and colours, and keeps the buyer's sign-in state. MobiSession holds the token and profile in
 * memory and copies them into device Preferences. Load restores both at start-up, SignIn and
 * SaveProfile write them, and SignOut clears both keys. The profile is stored as JSON with the
 * shared Json options.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Maui.Storage;

namespace Ixroto.Mobi.Android;

public sealed record MobiLoginBody(string Phone, string Password);

public sealed record MobiProfileUpdateBody(
    string? ContactName,
    string? Address,
    string? Comment,
    double? Latitude = null,
    double? Longitude = null,
    string? LocationLabel = null
);

public sealed record MobiOrderLineBody(Guid ProductId, decimal Quantity);

public sealed record MobiCreateOrderBody(
    Guid StoreId,
    IReadOnlyList<MobiOrderLineBody> Lines,
    string? Comment = null
);

/// <summary>Перевод статуса заявки и его цвет (код из сервера, значение в API — английское).</summary>
public static class OrderStatus
{
    /// <summary>
    /// A null code matches no case and shows as a dash. An unknown code is shown unchanged, so
    /// "shipped" displays as "shipped".
    /// </summary>
    public static string Label(string s) => s switch
    {
        "new" => "Новый",
        "accepted" => "Принят",
        "ready" => "Готов к выдаче",
        "done" => "Выполнен",
        "declined" => "Отклонён",
        "cancelled" => "Отменён",
        _ => s ?? "—",
    };

    /// <summary>
    /// "new" and any unlisted code fall to the coral colour.
    /// </summary>
    public static Microsoft.Maui.Graphics.Color Color(string s) => s switch
    {
        "accepted" or "ready" => MobiBrand.Info,
        "done" => MobiBrand.Success,
        "declined" or "cancelled" => MobiBrand.Danger,
        _ => MobiBrand.Coral,
    };

    /// <summary>Гость может отменить, пока заявку не взяли в работу.</summary>
    public static bool CanCancel(string s) => s == "new";
}

/// <summary>Вход покупателя. Токен и профиль сохраняются.</summary>
public sealed class MobiSession
{
    const string TokenKey = "mobi.token";
    const string ProfileKey = "mobi.profile";

    /// <summary>
    /// Web defaults write camelCase names and read them case-insensitively.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public string? Token { get; private set; }
    public MobiProfile? Profile { get; private set; }
    public bool IsSignedIn => !string.IsNullOrWhiteSpace(Token);

    /// <summary>Есть в профиле точка, по которой курьер найдёт адрес.</summary>
    public bool HasLocation => Profile?.Latitude.HasValue == true && Profile.Longitude.HasValue;

    public void Load()
    {
        Token = Preferences.Get(TokenKey, null);
        var raw = Preferences.Get(ProfileKey, null);
        if (!string.IsNullOrWhiteSpace(raw))
        {
            // A corrupt stored profile becomes null instead of throwing. The token is still kept,
            // so IsSignedIn can be true while Profile is null.
            try { Profile = JsonSerializer.Deserialize<MobiProfile>(raw, Json); }
            catch { Profile = null; }
        }
    }

    public void SignIn(MobiAuth auth)
    {
        Token = auth.AccessToken;
        Profile = auth.Profile;
        Preferences.Set(TokenKey, Token);
        SaveProfile(auth.Profile);
    }

    public void SaveProfile(MobiProfile profile)
    {
        Profile = profile;
        Preferences.Set(ProfileKey, JsonSerializer.Serialize(profile, Json));
    }

    /// <summary>
    /// With both keys removed, a later Load finds no token and the session stays signed out.
    /// </summary>
    public void SignOut()
    {
        Token = null;
        Profile = null;
        Preferences.Remove(TokenKey);
        Preferences.Remove(ProfileKey);
    }
}

public sealed record MobiUpdateInfo(
    string Version,
    string DownloadUrl,
    string? Sha256,
    string? ReleaseNotes
);
