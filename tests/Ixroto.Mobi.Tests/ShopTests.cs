/*
 * Drives a signed-up phone through setting a place, search, the cart, checkout, orders and profile
 * edits, and checks the rendered screen text. The expected names, prices and distances are
 * whatever the server's catalogue file yields around the point that SetPlace types. The ShopServer
 * fixture comes in through the constructor, so a test can hold back one search reply. Api reads
 * the token the app saved and calls the server directly, changing an order without the app
 * knowing.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Ixroto.Mobi.Tests;

[Collection("phone")]
public sealed class ShopTests(ShopServer server)
{
    [Fact]
    public void Place_IsSavedFromTheHomeChip_AndAnOutOfRangeLatitudeSavesNothing()
    {
        using var phone = new Phone();
        phone.SignUp(Phone.NewNumber());
        Assert.Contains("(Указать на карте)", phone.Screen);

        // Latitude 95 is past 90, so nothing is saved, and going back leaves the chip unset.
        phone.Do("tap Указать место", "type Широта = 95", "type Долгота = 68.7870", "tap Сохранить");
        Assert.Contains("Укажите широту от −90 до 90 и долготу от −180 до 180.", phone.Screen);
        Assert.Contains("<Указать место>", phone.Do("back"));

        // The latitude is typed with a decimal comma, yet the profile's edit form shows it with a
        // point.
        phone.Do("tap Указать место", "type Широта = 38,5598", "type Долгота = 68.7870", "type Название = Дом", "tap Сохранить");
        Assert.Contains("== HomePage ==", phone.Screen);
        Assert.Contains("<Дом>", phone.Screen);
        Assert.Contains("Место поиска\nДом", phone.Do("tap Профиль"));
        Assert.Contains("[Контактное имя: Аня]", phone.Screen);
        Assert.Contains("[Широта, напр. 38.5598: 38.5598]", phone.Do("tap Изменить"));
    }

    [Fact]
    public void Search_FindsNearbyPharmacies_ByReturnTypingAndCategory()
    {
        using var phone = new Phone();
        phone.SignUp(Phone.NewNumber());
        // With no place saved, the server's Search answers 400, because the profile has no
        // latitude or longitude.
        phone.Do("type Найти = Ибупрофен");
        Assert.Contains("Укажите местоположение", phone.Screen);

        phone.SetPlace();
        phone.Do("enter Найти");
        // The server sorts by distance and then by name, and rounds distances to two places, so
        // the 0.2 km pharmacy comes before the 2.3 km one.
        Assert.Contains("Найдено: 2\nИбупрофен 200 мг\n0.2 км\nАптека «Шифо»\n18.5 TJS", phone.Screen);
        Assert.Contains("2.3 км\nАптека «Тандурустӣ»\n17 TJS", phone.Screen);

        // Нимесулид is sold only in a pharmacy 21 km away.
        phone.Do("type Найти = Нимесулид");
        // Stores farther than RadiusKm (10 km) are dropped before their products are looked at.
        Assert.Contains("Ничего не найдено", phone.Screen);

        phone.Do("type Найти = и");
        Assert.Contains("Найдите нужный товар", phone.Screen);
        Assert.DoesNotContain("Ничего не найдено", phone.Screen);

        // The server matches q against tags as well as names, so a category can find products
        // whose names do not contain it.
        phone.Do("tap Желудок");
        Assert.Contains("Найдено: 2", phone.Screen);
        Assert.Contains("Омепразол 20 мг", phone.Screen);
        Assert.Contains("Смекта", phone.Screen);

        // A reply that arrives after the reply to a later query is not shown.
        server.SlowSearch = "Парацетамол";
        phone.Do("type Найти = Парацетамол", "type Найти = Ибупрофен");
        server.SlowSearch = null;
        Assert.Contains("Найдено: 2\nИбупрофен 200 мг", phone.Screen);
        Assert.DoesNotContain("Парацетамол", phone.Screen);
    }

    [Fact]
    public void Cart_KeepsOnePharmacy_AndCheckoutSendsTheOrder()
    {
        using var phone = new Phone();
        phone.SignUp(Phone.NewNumber());
        phone.SetPlace();
        phone.Do("type Найти = Ибупрофен", "tap Add #1", "tap Add #1");
        // Two taps on item #1 at 18.5 TJS make 2 × 18.5 = 37 TJS.
        Assert.Contains("2 шт · 37 TJS", phone.Screen);

        // Item #2 is from another pharmacy. Отмена keeps the current cart, and Очистить replaces
        // it with that one item at 17 TJS.
        Assert.Contains("-- alert: Другая аптека --", phone.Do("tap Add #2"));
        Assert.Contains("2 шт · 37 TJS", phone.Do("alert Отмена"));
        phone.Do("tap Add #2", "alert Очистить");
        Assert.Contains("1 шт · 17 TJS", phone.Screen);

        // Register gives a new profile an empty address, so checkout first sends the user to the
        // profile.
        Assert.Contains("-- alert: Заполните профиль --", phone.Do("tap Оформить"));
        Assert.Contains("== ProfilePage ==", phone.Do("alert Открыть профиль"));
        phone.Do("type Адрес = ул. Айни, 5", "tap Сохранить", "tap Главная", "tap Оформить");
        Assert.Contains("Заказ отправлен в «Аптека «Тандурустӣ»»", phone.Screen);

        Assert.Contains("== OrdersPage ==", phone.Do("alert Хорошо"));
        Assert.DoesNotContain(" шт · ", phone.Do("tap Главная"));
    }

    [Fact]
    public async Task Orders_ListTheNewOrder_WhichCanBeCancelledWhileNew()
    {
        using var phone = new Phone();
        phone.SignUp(Phone.NewNumber());
        phone.SetPlace();
        phone.Do("tap Профиль", "type Адрес = ул. Айни, 5", "tap Сохранить", "tap Главная");
        // Two taps at 30 TJS make a total of 60, which the server sums as Quantity × UnitPrice.
        phone.Do("type Найти = Смекта", "tap Add", "tap Add", "tap Оформить", "alert Хорошо");
        Assert.Contains("Дорухона «Саломатӣ»\n+992 37 221 20 02", phone.Screen);
        Assert.Contains("Новый\nСмекта — 2 × 30 TJS\n60 TJS", phone.Screen);

        Assert.Contains("-- alert: Отмена заказа --", phone.Do("tap Отменить заказ"));
        phone.Do("alert Отменить заказ");
        Assert.Contains("Отменён", phone.Screen);
        Assert.DoesNotContain("(Отменить заказ)", phone.Screen);

        // An order cancelled elsewhere is no longer new: the stale button's cancel is refused.
        phone.Do("tap Главная", "tap Add", "tap Оформить", "alert Хорошо");
        // Orders come newest first and an order's id is its first property, so the first "id"
        // match is the order just placed.
        var orderId = Regex.Match(await Api(phone, "/api/mobi/orders", HttpMethod.Get), "\"id\":\"([^\"]+)\"").Groups[1].Value;
        await Api(phone, $"/api/mobi/orders/{orderId}/cancel", HttpMethod.Post);
        phone.Do("tap Отменить заказ", "alert Отменить заказ");
        Assert.Contains("Не удалось отменить заказ", phone.Screen);
        Assert.DoesNotContain("(Отменить заказ)", phone.Do("alert Закрыть"));
    }

    /// <summary>Calls the server with the session the app saved on the phone.</summary>
    private static async Task<string> Api(Phone phone, string path, HttpMethod method)
    {
        var prefs = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(phone.Folder, "preferences.json")))!;
        using var http = new HttpClient { BaseAddress = new Uri(Environment.GetEnvironmentVariable("IXROTO_API_URL")!) };
        using var request = new HttpRequestMessage(method, path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", prefs["/mobi.token"]);
        using var response = await http.SendAsync(request);
        // EnsureSuccessStatusCode throws on an error status, so a failed direct cancel fails the
        // test here.
        return await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync();
    }

    [Fact]
    public void Profile_RequiresAName_AndKeepsTrimmedContactsAfterARestart()
    {
        var phone = new Phone();
        phone.SignUp(Phone.NewNumber());
        phone.Do("tap Профиль", "type Контактное имя =", "tap Сохранить");
        Assert.Contains("Укажите контактное имя.", phone.Screen);

        // The server's UpdateProfile stores the values as sent, so the trimmed fields seen after
        // the restart are trimmed by the app.
        phone.Do("type Контактное имя =   Борис  ", "type Адрес =  ул. Айни, 5 ", "type Комментарий =  звонить заранее ", "tap Сохранить");
        Assert.Contains("Сохранено.", phone.Screen);

        phone = phone.Restart();
        phone.Do("tap Профиль");
        Assert.Contains("[Контактное имя: Борис]", phone.Screen);
        Assert.Contains("[Адрес (куда доставить / где вы находитесь): ул. Айни, 5]", phone.Screen);
        Assert.Contains("[Комментарий (необязательно): звонить заранее]", phone.Screen);
        phone.Dispose();
    }
}
