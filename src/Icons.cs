namespace Ixroto.Mobi.Android;

/// <summary>
/// Иконки Material Symbols (Outlined). Шрифт применяется через стиль
/// MaterialIconsLabel — везде, где используется shield-ключ.
/// Codepoints совпадают с веб-шрифтом (web/src/index.css).
/// </summary>
public static class Icons
{
    // Navigation
    public const string Lock = "\ue897";            // защита / граница слоя API ↔ UI
    /// <summary>
    /// Each glyph is one Material Symbols codepoint. It only draws as an icon in a label styled
    /// with MaterialIconsLabel; any other font shows a blank or a box. When adding or changing a
    /// value, copy it from the web font definition so both clients show the same glyph.
    /// </summary>
    public const string Place = "\ue55f";           // географическая привязка (регион)
    public const string LocationOn = "\ue0c8";      // очередь связи, адрес точки
    public const string MyLocation = "\ue55c";      // геопривязка точки / QR
    public const string LocalPharmacy = "\ue550";    // аптека / аптечная точка
    public const string VerifiedUser = "\ue8e8";     // проверенный учёт
    public const string Home = "\ue88a";
    public const string Insights = "\uf092";
    public const string BarChart = "\ue26b";
    public const string Inventory2 = "\ue1a1";       // деталируемый остаток
    public const string AccountBalanceWallet = "\ue850";
    public const string MoreHoriz = "\ue5d3";
    public const string PointOfSale = "\uf17e";
    public const string QrCodeScanner = "\uf206";    // QR/штрихкод — резервный ввод к поиску

    // Actions
    public const string Search = "\ue8b6";
    /// <summary>
    /// These are public const strings, so compiled callers keep the old text. After changing a
    /// codepoint, rebuild every assembly that references it.
    /// </summary>
    public const string Add = "\ue145";
    public const string Close = "\ue5cd";
    public const string ChevronRight = "\ue5cc";
    public const string ArrowBack = "\ue5c4";
    public const string Person = "\ue7fd";
    public const string Group = "\ue7ef";
    public const string Storefront = "\uea12";       // дефицит с курьером
    public const string LocalShipping = "\ue558";
    public const string ReceiptLong = "\uef6e";
    public const string Payments = "\uef63";          // платёж / Онлайн-касса
    public const string TrendingUp = "\ue8e5";

    // Состояния и статусы
    public const string Warning = "\ue002";
    /// <summary>
    /// Warning and Error here are glyphs only. The matching status colours live in Theme and are
    /// chosen separately.
    /// </summary>
    public const string Error = "\ue000";
    public const string CheckCircle = "\ue86c";
    public const string Sync = "\ue627";
    public const string Settings = "\ue8b8";
    public const string Logout = "\ue9ba";
    public const string Edit = "\ue3c9";
    public const string Delete = "\ue872";
    public const string Visibility = "\ue8f4";
    /// <summary>
    /// Visibility/VisibilityOff are two separate glyphs, as are the Flashlight and Videocam pairs
    /// below. Showing the other state means swapping to the other constant.
    /// </summary>
    public const string VisibilityOff = "\ue8f5";
    public const string ShoppingCart = "\ue8cc";
    /// <summary>
    /// Inventory and Inventory2 are different codepoints. Keep both names so existing screens keep
    /// their glyph.
    /// </summary>
    public const string Inventory = "\ue179";
    public const string Category = "\ue574";
    public const string BadgeIcon = "\uea67";
    public const string Schedule = "\ue8b5";         // история дефицита с датами
    public const string AttachMoney = "\ue227";
    public const string CreditCard = "\ue870";
    public const string AccountCircle = "\ue853";
    public const string Refresh = "\ue5d5";
    public const string ContentCopy = "\ue14d";
    public const string Phone = "\ue0cd";
    public const string CalendarMonth = "\uebcc";
    public const string Medication = "\uf033";
    public const string Remove = "\ue15b";
    public const string ExpandMore = "\ue5cf";
    public const string ExpandLess = "\ue5ce";
    public const string Check = "\ue5ca";
    public const string History = "\ue889";
    public const string Assignment = "\ue85d";        // задание — документ/планшет
    public const string SwapHoriz = "\ue8d4";          // перемещение между точками

    // Расширение под полноценный планшетный UI: точки / склад / финансы —
    // декоративный выбор только из этого набора. shield-материалы
    // (Store, Notifications, Savings, Wallet, Tune) — по ключам канона.
    public const string Store = "\ue8d1";              // филиал / назначение перемещения
    public const string Notifications = "\ue7f4";      // шторка уведомлений и out-of-scope сообщения
    public const string Percent = "\ueb58";             // маржа / скидка / промо
    public const string Savings = "\ue2eb";             // деньги / сбережения (monetary empty state)
    public const string Wallet = "\uf8ff";              // кошелёк / баланс
    public const string Description = "\ue873";          // «Пустые тары» / доп. секция дня
    public const string Tune = "\ue429";                // фильтры / настройки списка и склада
    public const string Menu = "\ue5d2";
    public const string Science = "\uea4b";
    public const string Block = "\ue14b";
    public const string FlashlightOn = "\uf00b";
    /// <summary>
    /// FlashlightOff sits one codepoint below FlashlightOn. Do not derive one from the other; list
    /// each explicitly.
    /// </summary>
    public const string FlashlightOff = "\uf00a";
    public const string Videocam = "\ue04b";
    public const string VideocamOff = "\ue04c";
    public const string Chat = "\ue0b7";
    public const string Send = "\ue163";
}
