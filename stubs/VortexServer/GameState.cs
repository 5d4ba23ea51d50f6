using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace VortexServer;

/// <summary>What the stand-in remembers (seeded at start) and one handler per API type.</summary>
public sealed partial class GameState
{
    public const string AdminLogin = "admin", AdminPassword = "admin12345";
    public const string PlayerLogin = "player", PlayerPassword = "player12345";
    public const string InviteKey = "VORTEX-INVITE";
    public const string SeedPin = "VORTEX-PIN-100";
    private const long SpinCostCrowns = 250, SpinCostRub = 25;
    private static readonly string[] Currencies = ["game_money", "cry_money", "crown_money", "rub"];

    private static readonly (int Day, string Title, string Currency, long Amount)[] DailyRewards =
    [
        (1, "5 000 WB", "game_money", 5_000), (2, "50 корон", "crown_money", 50), (3, "10 000 WB", "game_money", 10_000),
        (4, "100 корон", "crown_money", 100), (5, "200 кредитов", "cry_money", 200), (6, "20 000 WB", "game_money", 20_000),
        (7, "300 корон", "crown_money", 300),
    ];

    private static readonly (int Id, string Title, string Rarity, string Type, long Amount, int Weight)[] WheelPrizes =
    [
        (1, "5 000 WB", "common", "game_money", 5_000, 40), (2, "15 000 WB", "common", "game_money", 15_000, 30),
        (3, "100 корон", "rare", "crown_money", 100, 15), (4, "500 кредитов", "rare", "cry_money", 500, 10),
        (5, "1 000 корон", "epic", "crown_money", 1_000, 4), (6, "Золотой Kriss Super V", "legendary", "item", 0, 1),
    ];

    private static readonly (int Tier, string Title, string Currency, long Amount, string Item)[] ReferralTiers =
    [
        (1, "10 000 WB", "game_money", 10_000, ""), (2, "20 000 WB", "game_money", 20_000, ""), (3, "30 000 WB", "game_money", 30_000, ""),
        (5, "Золотой АК-12", "", 0, "ar35_gold01"), (10, "Barrett M82A1", "", 0, "sr60"),
    ];

    private static readonly Dictionary<string, string> ItemNames = new()
    {
        ["ar02_shop"] = "АК-103", ["sr04_shop"] = "СВ-98", ["smg03_shop"] = "Kriss Super V", ["box_gold"] = "Золотой ящик",
        ["booster_xp"] = "Ускоритель опыта", ["kn01"] = "Нож", ["pt05_shop"] = "Пистолет Glock", ["smg03_gold01"] = "Золотой Kriss Super V",
        ["ar35_gold01"] = "Золотой АК-12", ["sr60"] = "Barrett M82A1",
    };

    private readonly object _lock = new();
    private readonly string _host, _httpBase, _httpRoot;
    private readonly Dictionary<string, Func<JsonObject, JsonObject>> _handlers;
    private readonly List<Account> _accounts = [];
    private readonly Dictionary<string, Account> _tokens = [], _refreshTokens = [];
    private readonly Dictionary<string, (string Code, DateTime Until)> _codes = [];
    private readonly Dictionary<string, string> _lastCodes = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<Offer> _offers;
    private readonly Dictionary<string, Pin> _pins = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Payment> _payments = [];
    private readonly HashSet<string> _commands = [];
    private readonly List<JsonObject> _audit = [];
    private readonly List<(int Owner, JsonObject Match)> _matches = [];
    private readonly JsonArray _news;
    private JsonObject _paySettings;
    private string _paySecret = "stand-in-secret", _tgBotToken = "", _tgAdminChat = "";
    private bool _shopEnabled = true;
    private string _shopDisabledMessage = "";
    private int _globalDiscount, _onlineRecord;

    internal GameState(string host, string httpBase, string httpRoot)
    {
        (_host, _httpBase, _httpRoot) = (host, httpBase, httpRoot);
        _paySettings = new JsonObject
        {
            ["yookassa_enabled"] = true, ["shop_id"] = "stand-in", ["return_url"] = "", ["description"] = "Пополнение счёта Vortex",
            ["min_amount"] = 50, ["max_amount"] = 50_000, ["send_receipt"] = false, ["vat_code"] = 1,
            ["rate_game_money"] = 1_000, ["rate_cry_money"] = 10, ["rate_crown_money"] = 50,
            ["support_vk"] = "", ["support_telegram"] = "", ["support_discord"] = "",
        };
        _offers =
        [
            new(1, "ar02_shop", "game_money", 25_000, 7, 0), new(2, "sr04_shop", "cry_money", 900, 0, 0),
            new(3, "box_gold", "crown_money", 500, 0, 1), new(4, "smg03_shop", "game_money", 40_000, 30, 0),
            new(5, "booster_xp", "game_money", 15_000, 7, 0) { Featured = true },
        ];

        _news = Arr(new[]
        {
            new JsonObject { ["title"] = "Открытие сезона", ["text"] = "Новый сезон рейтинговых матчей уже начался.", ["image_url"] = "", ["author"] = "VORTEX", ["created_at"] = DateTime.UtcNow.AddDays(-1) },
            new JsonObject { ["title"] = "Технические работы", ["text"] = "Сервер обновлён до новой версии.", ["image_url"] = "", ["author"] = "VORTEX", ["created_at"] = DateTime.UtcNow.AddDays(-3) },
        });

        _handlers = new()
        {
            ["register"] = Register, ["auth"] = SignIn, ["refreshToken"] = Refresh,
            ["authToken"] = User((d, a) => Session(a, "Сессия действительна.")),
            ["passwordResetRequest"] = ResetRequest, ["passwordResetConfirm"] = ResetConfirm,
            ["changePassword"] = User(ChangePassword), ["logoutAllSessions"] = User(LogoutAll),
            ["getProfileInfo"] = User((d, a) => Ok("Профиль загружен.", Profile(a))),
            ["getMatchHistory"] = User(MatchHistory), ["getMatchDetails"] = User(MatchDetails),
            ["getStartGameInfo"] = User(StartGameInfo),
            ["getShopCatalog"] = User(ShopCatalog), ["shopBuy"] = User(ShopBuy), ["shopExchange"] = User(ShopExchange),
            ["getWallet"] = User((d, a) => Ok("", new JsonObject { ["rub_balance"] = a.Money["rub"], ["payments"] = _paySettings.DeepClone(), ["transactions"] = Arr(a.Transactions.Select(t => t.DeepClone())) })),
            ["paymentCreate"] = User(PaymentCreate), ["paymentCheck"] = User(PaymentCheck), ["pinActivate"] = User(PinActivate),
            ["getReferrals"] = User(Referrals), ["claimReferralTier"] = User(ClaimReferralTier),
            ["getNews"] = _ => Ok("", new JsonObject { ["news"] = _news.DeepClone() }),
            ["getServerStats"] = _ => ServerStats(),
            ["supportGetMessages"] = User((d, a) => Ok("", new JsonObject { ["messages"] = Arr(a.Support.Select(m => m.DeepClone())) })),
            ["supportSendMessage"] = User(SupportSend),
            ["telegramLinkStart"] = User((d, a) => LinkStart(a, "telegram")), ["discordLinkStart"] = User((d, a) => LinkStart(a, "discord")),
            ["telegramUnlink"] = User((d, a) => Unlink(a, "telegram")), ["discordUnlink"] = User((d, a) => Unlink(a, "discord")),
            ["getDailyRewards"] = User((d, a) => Ok("", Daily(a))), ["claimDailyReward"] = User(ClaimDaily),
            ["getLeaderboard"] = Leaderboard,
            ["getLuckyWheel"] = User((d, a) => Ok("", Wheel(a, null))), ["spinLuckyWheel"] = User(Spin),
            ["guardHeartbeat"] = User((d, a) => Ok("Защита активна.")),
            ["guardReport"] = User(GuardReport), ["guardScreenshot"] = User(GuardScreenshot), ["crashReport"] = CrashReport,
            ["adminSearchPlayers"] = Admin(SearchPlayers), ["adminUpdateCurrency"] = Admin(UpdateCurrency),
            ["adminSetBan"] = Admin(SetBan), ["adminSetRole"] = Admin(SetRole, "roles.write"),
            ["adminSearchItems"] = Admin((d, a) => Ok("", new JsonObject { ["items"] = Arr(ItemNames.Keys.Where(n => Matches(Str(d, "query"), n, ItemNames[n])).Select(n => (JsonNode?)n)) })),
            ["adminGiveItem"] = Admin(GiveItemCommand), ["adminRemoveItem"] = Admin(RemoveItemCommand), ["adminResetSession"] = Admin(ResetSession),
            ["adminGetAudit"] = Admin((d, a) => Ok("", new JsonObject { ["entries"] = Arr(Enumerable.Reverse(_audit).Take(100).Select(e => e.DeepClone())) })),
            ["adminGetCommandStatus"] = Admin(CommandStatus),
            ["adminShopGet"] = Admin(AdminShopGet), ["adminShopSaveSettings"] = Admin(AdminShopSaveSettings),
            ["adminShopSaveOffer"] = Admin(AdminShopSaveOffer), ["adminShopResetOffer"] = Admin(AdminShopResetOffer),
            ["adminPinList"] = Admin((d, a) => Ok("", new JsonObject { ["pins"] = Arr(_pins.Values.Select(PinJson)) })),
            ["adminPinCreate"] = Admin((d, a) => SavePin(d, a, false)), ["adminPinUpdate"] = Admin((d, a) => SavePin(d, a, true)),
            ["adminPinDelete"] = Admin(DeletePin),
            ["adminPaymentsGet"] = Admin(PaymentsGet), ["adminPaymentsSave"] = Admin(PaymentsSave),
            ["adminTelegramSettingsGet"] = Admin((d, a) => Ok("", new JsonObject { ["bot_token_set"] = _tgBotToken.Length > 0, ["admin_chat_id"] = _tgAdminChat })),
            ["adminTelegramSettingsSave"] = Admin(TelegramSettingsSave),
        };


        var admin = AddAccount(AdminLogin, AdminPassword, "admin", "Администратор");
        admin.Money["game_money"] = 1_000_000;
        var player = AddAccount(PlayerLogin, PlayerPassword, "user", "Боец");
        (player.Experience, player.Kills, player.Deaths, player.Wins, player.Losses, player.PveKills, player.PlaytimeSeconds) = (25_000, 340, 210, 41, 30, 800, 180_000);
        (player.Money["game_money"], player.Money["cry_money"], player.Money["crown_money"]) = (50_000, 1_000, 300);
        GiveItem(player, "ar02_shop", 0, 0).Equipped = true;
        GiveItem(player, "kn01", 0, 0);
        _pins[SeedPin] = new Pin { Code = SeedPin, MaxActivations = 1_000, Note = "Стартовый пин-код стенда", CreatedBy = "system", Currencies = { ["rub"] = 100 } };
        AddMatch(player, "m-1001", "Окраина", "Подрыв", 1, 1, 1_140, (6, 3), -2);
        AddMatch(player, "m-1002", "Пирамида", "Командный бой", 2, 1, 960, (41, 50), -26);
    }

    private sealed class Account
    {
        public int Id;
        public string Login = "", Password = "", Role = "user", Nick = "", BanReason = "";
        public DateTime RegisteredAt = DateTime.UtcNow, LastSeen = DateTime.UtcNow, NextFreeSpin;
        public readonly HashSet<string> Hwids = [];
        public readonly Dictionary<string, long> Money = Currencies.ToDictionary(c => c, _ => 0L);
        public long Experience, BanUntil, Kills, Deaths, Wins, Losses, PveKills, PlaytimeSeconds;
        public readonly List<Item> Items = [];
        public bool TelegramLinked, DiscordLinked;
        public string TelegramUsername = "", DiscordUsername = "";
        public int DailyStreak, ReferredBy;
        public DateOnly? LastDaily;
        public readonly List<JsonObject> Transactions = [], Support = [];
        public readonly HashSet<int> ClaimedTiers = [];
        public string ReferralCode => $"VX{Id:D5}";
        public bool Banned => BanUntil > DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }

    private sealed class Item
    {
        public long Id, ExpiresAt, Quantity;
        public string Name = "";
        public bool Equipped;
    }

    private sealed class Offer(int id, string name, string currency, long basePrice, int days, int quantity)
    {
        public readonly int Id = id, Days = days, Quantity = quantity;
        public readonly string Name = name, Currency = currency;
        public readonly long BasePrice = basePrice;
        public long OverridePrice, RubPrice;
        public int OverrideDiscount;
        public bool Hidden, Featured;
    }

    private sealed class Pin
    {
        public string Code = "", Note = "", CreatedBy = "";
        public int MaxActivations, CurrentActivations;
        public DateTime CreatedAt = DateTime.UtcNow;
        public Dictionary<string, long> Currencies = [];
        public List<(string Name, int Days, int Count)> Items = [];
        public readonly HashSet<int> ActivatedBy = [];
    }

    private sealed class Payment(string id, Account account, long amount)
    {
        public readonly string Id = id;
        public readonly Account Account = account;
        public readonly long Amount = amount;
        public bool Paid, Credited;
    }

    internal JsonObject Handle(string line)
    {
        JsonObject? request;
        try
        {
            request = JsonNode.Parse(line) as JsonObject;
        }
        catch (JsonException)
        {
            request = null;
        }

        if (request == null) return Fail("Некорректный запрос.");
        string type = Str(request, "type");
        if (!_handlers.TryGetValue(type, out var handler)) return Fail($"Неизвестный тип запроса: {type}.");
        try
        {
            lock (_lock)
            {
                return handler(request["data"] as JsonObject ?? []);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or KeyNotFoundException or FormatException or ArgumentException)
        {
            Console.WriteLine($"[Ошибка] {type}: {ex}");
            return Fail("Внутренняя ошибка сервера.");
        }
    }

    internal void MarkPaymentPaid(string paymentId)
    {
        lock (_lock)
        {
            if (!_payments.TryGetValue(paymentId, out var payment)) throw new KeyNotFoundException($"Платёж {paymentId} не найден.");
            payment.Paid = true;
            Console.WriteLine($"[Оплата] платёж {paymentId} отмечен оплаченным");
        }
    }

    /// <summary>The bot's side of linking: the user sent the link code to the Telegram or Discord bot as that username.</summary>
    internal void TakeLinkCode(string provider, string code, string username)
    {
        lock (_lock)
        {
            var a = _accounts.FirstOrDefault(x => TakeCode(x, provider + "link", code))
                ?? throw new KeyNotFoundException($"Код привязки {code} не найден или истёк.");
            if (provider == "telegram") (a.TelegramLinked, a.TelegramUsername) = (true, username);
            else (a.DiscordLinked, a.DiscordUsername) = (true, username);
            Console.WriteLine($"[{provider} бот] {a.Login} привязан как {username}");
        }
    }

    internal string? LastCode(string login)
    {
        lock (_lock)
        {
            return _lastCodes.GetValueOrDefault(login);
        }
    }

    // ─── Helpers ───────────────────────────────────────────────────────────

    private static JsonObject Ok(string message, JsonNode? data = null)
    {
        var answer = new JsonObject { ["status"] = "success", ["message"] = message };
        if (data != null) answer["data"] = data;
        return answer;
    }

    private static JsonObject Fail(string message) => new() { ["status"] = "error", ["message"] = message };

    private static JsonArray Arr(IEnumerable<JsonNode?> items) => new(items.ToArray());

    private static string Str(JsonObject d, string key) => d[key] switch
    {
        JsonValue v when v.GetValueKind() == JsonValueKind.String => v.GetValue<string>(),
        JsonValue v => v.ToJsonString(),
        _ => "",
    };

    private static long Long(JsonObject d, string key) => long.TryParse(Str(d, key), out long value) ? value : 0;

    private static bool Bool(JsonObject d, string key) => Str(d, key) == "true";

    private long PayLong(string key) => long.TryParse(_paySettings[key]?.ToJsonString(), out long value) ? value : 0;

    private bool PayBool(string key) => _paySettings[key]?.ToJsonString() == "true";

    private static bool Matches(string query, params string[] fields) =>
        string.IsNullOrWhiteSpace(query) || fields.Any(f => f.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase));

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));

    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    private static string[] Permissions(string role) => role switch
    {
        "owner" or "admin" => ["admin.panel", "roles.write"],
        "moderator" => ["admin.panel"],
        _ => [],
    };

    private Func<JsonObject, JsonObject> User(Func<JsonObject, Account, JsonObject> handler) => d =>
    {
        if (!_tokens.TryGetValue(Str(d, "token"), out var account)) return Fail("Сессия недействительна. Войдите заново.");
        if (account.Banned) return Fail(BanMessage(account));
        account.LastSeen = DateTime.UtcNow;
        return handler(d, account);
    };

    private Func<JsonObject, JsonObject> Admin(Func<JsonObject, Account, JsonObject> handler, string permission = "admin.panel") =>
        User((d, a) => Permissions(a.Role).Contains(permission) ? handler(d, a) : Fail("Недостаточно прав для этого действия."));

    private static string BanMessage(Account a) => "Аккаунт заблокирован." + (a.BanReason.Length > 0 ? " Причина: " + a.BanReason : "");

    private Account AddAccount(string login, string password, string role, string nick)
    {
        var account = new Account { Id = _accounts.Count + 1, Login = login, Password = password, Role = role, Nick = nick };
        _accounts.Add(account);
        return account;
    }

    private Account? Find(string login) =>
        _accounts.FirstOrDefault(a => a.Login.Equals(login.Trim(), StringComparison.OrdinalIgnoreCase));

    private Account? FindById(JsonObject d) => _accounts.FirstOrDefault(a => a.Id == Long(d, "targetId"));

    private void SendCode(Account a, string purpose, string label)
    {
        string code = RandomNumberGenerator.GetInt32(100_000, 1_000_000).ToString();
        _codes[purpose + ":" + a.Id] = (code, DateTime.UtcNow.AddMinutes(15));
        _lastCodes[a.Login] = code;
        Console.WriteLine($"[Telegram → {a.Login}] {label}: {code}");
    }

    private bool TakeCode(Account a, string purpose, string code)
    {
        string key = purpose + ":" + a.Id;
        if (!_codes.TryGetValue(key, out var sent) || sent.Code != code.Trim() || sent.Until < DateTime.UtcNow) return false;
        _codes.Remove(key);
        return true;
    }

    private void DropSessions(Account a)
    {
        foreach (var key in _tokens.Where(t => t.Value == a).Select(t => t.Key).ToList()) _tokens.Remove(key);
        foreach (var key in _refreshTokens.Where(t => t.Value == a).Select(t => t.Key).ToList()) _refreshTokens.Remove(key);
    }

    private static void AddTransaction(Account a, long amount, string description) =>
        a.Transactions.Insert(0, new JsonObject { ["amount"] = amount, ["description"] = description, ["created_at"] = DateTime.UtcNow });

    private static Item GiveItem(Account a, string name, long seconds, long quantity)
    {
        var item = a.Items.FirstOrDefault(i => i.Name == name);
        if (item == null)
        {
            item = new Item { Id = a.Items.Count == 0 ? 1 : a.Items.Max(i => i.Id) + 1, Name = name, ExpiresAt = seconds > 0 ? Now + seconds : 0, Quantity = quantity };
            a.Items.Add(item);
        }
        else if (quantity > 0)
        {
            item.Quantity += quantity;
        }
        else if (item.ExpiresAt != 0)
        {
            item.ExpiresAt = seconds > 0 ? Math.Max(Now, item.ExpiresAt) + seconds : 0;
        }

        return item;
    }

    private void Audit(Account admin, string action, int targetId, string details) =>
        _audit.Add(new JsonObject { ["admin_login"] = admin.Login, ["action"] = action, ["target_id"] = targetId, ["details"] = details, ["created_at"] = DateTime.UtcNow });

    /// <summary>Admin commands: nobody is in the game on the stand-in, so each is applied to the offline profile at once.</summary>
    private JsonObject Command(string message)
    {
        string id = Guid.NewGuid().ToString("N");
        _commands.Add(id);
        var answer = Ok(message);
        answer["command_id"] = id;
        return answer;
    }

    [GeneratedRegex("^[A-Za-z0-9_]{3,20}$")]
    private static partial Regex LoginPattern();
}
