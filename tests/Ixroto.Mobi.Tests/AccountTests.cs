namespace Ixroto.Mobi.Tests;

/// <summary>
/// The "phone" collection runs these tests one at a time against the shared ShopServer.
/// </summary>
[Collection("phone")]
public sealed class AccountTests
{
    [Fact]
    public void Start_ShowsSignInWithoutSession_AndTheTabsWithASavedOne()
    {
        using (var fresh = new Phone())
        {
            Assert.Contains("== AuthPage ==", fresh.Screen);
            Assert.Contains("(Войти)", fresh.Screen);
        }

        // The token "saved" is one that SignIn never issues, so this checks only that stored
        // preferences choose the start screen.
        using var saved = Phone.WithSavedSession();
        Assert.Contains("== HomePage ==", saved.Screen);
        Assert.Contains("tabs: [Главная] Заказы Профиль", saved.Screen);
    }

    [Fact]
    public void Register_OpensTheShell_AndAKnownNumberIsTurnedAway()
    {
        // Both phones use one number, so the second registration meets the 409 from the server's
        // accounts, which are keyed by the trimmed phone.
        var number = Phone.NewNumber();
        using (var phone = new Phone())
        {
            phone.Do("tap Нет аккаунта");
            Assert.Contains("Регистрируясь, вы соглашаетесь", phone.Screen);
            Assert.Contains("-- alert: Условия использования --", phone.Do("tap Условия и оговорка"));
            Assert.DoesNotContain("-- alert", phone.Do("alert Понятно"));
            Assert.Contains("Заполните все поля (пароль от 6 символов).", phone.Do("tap Зарегистрироваться"));

            Assert.Contains("tabs: [Главная] Заказы Профиль", phone.SignUp(number));
        }

        using var again = new Phone();
        Assert.Contains("Этот номер уже зарегистрирован. Войдите с паролем.", again.SignUp(number));
    }

    [Fact]
    public void SignIn_RefusesAWrongPassword_AndTheSessionSurvivesARestart()
    {
        var number = Phone.NewNumber();
        // Disposing the owner before the next phone boots keeps only one device running.
        using (var owner = new Phone()) owner.SignUp(number);

        var phone = new Phone();
        phone.Do($"type Телефон = {number}", "type Пароль = wrong-password", "tap Войти");
        Assert.Contains("Неверный номер или пароль.", phone.Screen);

        // The number is still in the field after the refusal, so only the password SignUp used is
        // retyped.
        Assert.Contains("== HomePage ==", phone.Do("type Пароль = secret1", "tap Войти"));
        phone = phone.Restart();
        Assert.Contains("== HomePage ==", phone.Screen);
        phone.Dispose();
    }

    [Fact]
    public void SignOut_ReturnsToSignIn_AndLeavesNoSession()
    {
        var phone = new Phone();
        phone.SignUp(Phone.NewNumber());
        phone.Do("tap Профиль", "tap Выйти из аккаунта");
        Assert.Contains("-- alert: Выход --", phone.Screen);
        Assert.Contains("== AuthPage ==", phone.Do("alert Выйти"));

        phone = phone.Restart();
        Assert.Contains("== AuthPage ==", phone.Screen);
        // Searching the file text for the key proves the token entry was removed, not merely
        // blanked.
        Assert.DoesNotContain("mobi.token", File.ReadAllText(Path.Combine(phone.Folder, "preferences.json")));
        phone.Dispose();
    }
}
