/*
 * Keeps one publisher signing key in memory and uses it to issue, verify and renew per-account
 * activation codes. It also filters and exports a ledger of issued codes and emits an MQL5 block
 * that repeats the check inside the EA. The key comes from PBKDF2 over the passphrase with brand
 * and salt, or from an imported JWK, and SetKey also derives the licensor id from it. Locking,
 * switching identity and regenerating the salt all drop the key, so signing calls throw until an
 * identity is activated again. The ledger methods work on the records passed in, and only
 * NhsRestoreLedger reads a file.
 */
using System.Buffers.Text;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AlraRen.Engine.Shared;

namespace AlraRen.Engine.EaEnhancement;

/// <summary>A filtered ledger view: rows, expiry banner and the message shown when no row matches.</summary>
public sealed record ProtectionLedgerRow(ProtectionRecord Record, string Status);
/// <summary>
/// EmptyMessage tells "nothing issued yet" apart from "nothing matches the filter", and it is empty
/// whenever rows exist.
/// </summary>
public sealed record ProtectionLedgerView(IReadOnlyList<ProtectionLedgerRow> Rows, bool ShowExpiryBanner, string ExpiryBannerText, string EmptyMessage);
/// <summary>
/// Only the code, expiry and nonce are returned; the caller decides how the renewal is recorded.
/// </summary>
public sealed record ProtectionRenewal(string Code, long ExpiryTimestamp, string Nonce);

/// <summary>
/// EA protection: a publisher identity (brand, passphrase, salt → HMAC-SHA256 signing key), signed
/// per-account activation codes "account-expiry-nonce-signature", the ledger of issued codes and the
/// MQL5 block that verifies a code inside the EA with CryptEncode(CRYPT_HASH_SHA256).
/// </summary>
public sealed class ProtectionService
{
    /// <summary>
    /// This window drives both the ledger's expiry banner and the default warnDays written into the
    /// MQL5 block.
    /// </summary>
    private const int WarnWindowDays = 7;
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// A null key means no identity is active; Sign, the export and the block builder throw in that
    /// state.
    /// </summary>
    private byte[]? _key;
    private string _brand = string.Empty, _salt = string.Empty, _licensorId = string.Empty;
    /// <summary>
    /// Holds the last issued record until locking or a salt change clears it; ProtGenerateCode does
    /// not add it to any ledger.
    /// </summary>
    private ProtectionRecord? _last;

    public string ProtLedgerPath => AppDataPaths.Combine("protection-ledger.json");

    // ── Identity ───────────────────────────────────────────────────────────
    public EaEnhancementState ProtActivateIdentity(string brand, string passphrase, string salt, EaEnhancementState state)
    {
        // PBKDF2-SHA256 with 100,000 iterations gives a 32-byte key. The trimmed brand joins the
        // salt input, while the passphrase and salt are used exactly as given, so the same three
        // values always rebuild the same key.
        SetKey(Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(passphrase), Encoding.UTF8.GetBytes(brand.Trim() + "|" + salt), 100_000, HashAlgorithmName.SHA256, 32), brand.Trim(), salt);
        return Fill(state);
    }

    public EaEnhancementState ProtLockIdentity(EaEnhancementState state)
    {
        _key = null;
        _last = null;
        return Fill(state, "Identity locked");
    }

    /// <summary>
    /// Clears the brand and licensor id but keeps the salt, so a new identity can be derived with
    /// the current salt. The status string that Fill set during locking is overwritten.
    /// </summary>
    public EaEnhancementState ProtSwitchIdentity(EaEnhancementState state)
    {
        ProtLockIdentity(state);
        _brand = _licensorId = string.Empty;
        state.Brand = state.LicensorId = string.Empty;
        state.Status = "Identity cleared - enter a new brand and passphrase";
        return state;
    }

    /// <summary>
    /// Returns a new state only while a key is loaded, and null otherwise.
    /// </summary>
    public EaEnhancementState? ProtGetActiveIdentityState() => _key is null ? null : Fill(new EaEnhancementState());

    /// <summary>The signing key as a symmetric JWK ("oct"), with the brand and salt it was derived from.</summary>
    public string ProtExportPrivateKeyJWK()
    {
        // The export carries the raw key in base64url, plus the brand and salt needed to show the
        // same identity after import.
        var key = _key ?? throw new InvalidOperationException("Activate an identity first.");
        return JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["kty"] = "oct", ["alg"] = "HS256", ["kid"] = _licensorId, ["k"] = Base64Url.EncodeToString(key), ["brand"] = _brand, ["salt"] = _salt,
        }, JsonOptions);
    }

    /// <summary>
    /// Imports an "oct" JWK and returns false on a missing "k", a key under 16 bytes, bad JSON or
    /// bad base64url. The licensor id is recomputed from the key, and "kid" is never read.
    /// </summary>
    public bool ProtDoImportJwk(string json)
    {
        try
        {
            var jwk = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            if (jwk is null || jwk.GetValueOrDefault("kty") != "oct" || !jwk.TryGetValue("k", out var k)) return false;
            var key = Base64Url.DecodeFromChars(k);
            if (key.Length < 16) return false;
            SetKey(key, jwk.GetValueOrDefault("brand") ?? string.Empty, jwk.GetValueOrDefault("salt") ?? string.Empty);
            return true;
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Without confirmation the current salt is returned unchanged. With it, the key and last
    /// record are dropped, because the old key no longer matches the new 32-hex-character salt.
    /// </summary>
    public Task<string> ProtRegenSaltAsync(bool confirmation)
    {
        if (!confirmation) return Task.FromResult(_salt);
        _key = null;
        _last = null;
        _salt = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        return Task.FromResult(_salt);
    }

    public string ProtCopySalt(string salt) => salt.Trim();

    public bool ProtTogglePassView(bool visible) => !visible;

    /// <summary>
    /// Five checks each add 20 points. For example, "Abcdefgh1" passes length 8, mixed case and
    /// digit, so it scores 3, which gives 60 and "Fair".
    /// </summary>
    public (int Strength, string Level) ProtUpdateStrengthBar(string passphrase)
    {
        int score = new[]
        {
            passphrase.Length >= 8, passphrase.Length >= 14, passphrase.Any(char.IsUpper) && passphrase.Any(char.IsLower),
            passphrase.Any(char.IsDigit), passphrase.Any(c => !char.IsLetterOrDigit(c)),
        }.Count(x => x);
        return (score * 20, score switch { <= 1 => "Weak", 2 or 3 => "Fair", 4 => "Good", _ => "Strong" });
    }

    // ── Activation codes ───────────────────────────────────────────────────
    public bool ProtValidateGenForm(bool identityLoaded, string account, string eaName, string expiryIso) =>
        identityLoaded && !string.IsNullOrWhiteSpace(account) && !account.Contains('-') && !string.IsNullOrWhiteSpace(eaName)
        && DateTimeOffset.TryParse(expiryIso, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var expiry) && expiry > DateTimeOffset.UtcNow;

    /// <summary>
    /// An unknown licence type yields an empty string instead of a date.
    /// </summary>
    public string ProtAutoExpiry(string licenseType, DateTime today) => ExpiryFrom(licenseType, today);

    /// <summary>A renewal counts from the current expiry, or from today when that has already passed.</summary>
    public string ProtRenewalAutoExpiry(string licenseType, DateTime currentExpiry) =>
        ExpiryFrom(licenseType, currentExpiry.Date > DateTime.Today ? currentExpiry.Date : DateTime.Today);

    /// <summary>
    /// Parses the expiry to Unix seconds and throws on a malformed value. It signs only the trimmed
    /// account, EA name, expiry and an 8-character nonce, so the broker, server and customer do not
    /// affect the code.
    /// </summary>
    public string ProtGenerateCode(string account, string broker, string server, string eaName, string licenseType, string expiryIso, string variableName, string customer, string email)
    {
        long expiry = DateTimeOffset.Parse(expiryIso, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUnixTimeSeconds();
        string nonce = RName("nonce", "8");
        string code = Sign(account.Trim(), eaName.Trim(), expiry, nonce);
        _last = new ProtectionRecord
        {
            Id = Guid.NewGuid().ToString("N"), LicensorId = _licensorId, Customer = customer, Email = email, Account = account.Trim(),
            Broker = broker, Server = server, EaName = eaName.Trim(), LicenseType = licenseType, IssuedTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ExpiryTimestamp = expiry, Nonce = nonce, Code = code, WatermarkHex = Watermark(account.Trim(), eaName.Trim()),
        };
        return code;
    }

    public ProtectionRecord? ProtGetLastGeneratedRecord() => _last;

    /// <summary>
    /// Re-verifies the last record against the key currently loaded, so it fails once the identity
    /// has been switched or locked.
    /// </summary>
    public bool ProtVerifyLastCode() => _last is not null && VerifyCode(_last.Code, _last.EaName);

    /// <summary>True when <paramref name="code"/> carries a valid signature of the active identity for this EA.</summary>
    public bool VerifyCode(string code, string eaName)
    {
        var p = code.Trim().Split('-');
        return _key is not null && p.Length == 4 && long.TryParse(p[1], NumberStyles.None, CultureInfo.InvariantCulture, out long expiry)
            && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Sign(p[0], eaName, expiry, p[2])), Encoding.ASCII.GetBytes(code.Trim()));
    }

    /// <summary>
    /// The date is read as UTC midnight and must lie strictly after the record's expiry. The new
    /// code keeps the record's account and EA name with a fresh nonce.
    /// </summary>
    public ProtectionRenewal ProtGenerateRenewal(ProtectionRecord record, string licenseType, string expiry, string idPrefix)
    {
        if (!DateTime.TryParse(expiry, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            throw new FormatException($"Invalid renewal expiry '{expiry}' for {idPrefix}.");
        long expiryUnix = new DateTimeOffset(DateTime.SpecifyKind(date.Date, DateTimeKind.Utc)).ToUnixTimeSeconds();
        if (expiryUnix <= record.ExpiryTimestamp) throw new InvalidOperationException("The renewal must extend the current expiry.");
        string nonce = RName("nonce", "8");
        return new ProtectionRenewal(Sign(record.Account, record.EaName, expiryUnix, nonce), expiryUnix, nonce);
    }

    /// <summary>
    /// A null record leaves the name, customer and account blank, and its expiry renders from
    /// timestamp 0.
    /// </summary>
    public string ProtCopyEmailTemplate(ProtectionRecord? rec, string brand, string code, string variableName) =>
        $"Subject: {brand} activation code for {rec?.EaName}\n\nHello {rec?.Customer},\n\n" +
        $"Your activation code for account {rec?.Account} ({rec?.LicenseType}, valid until {ExpiryText(rec?.ExpiryTimestamp ?? 0)}):\n\n{code}\n\n" +
        $"Paste it into the EA input \"{variableName}\" when you attach the EA to the chart.\n\n{brand}";

    public string ProtCopyRenewalEmail(ProtectionRecord renewal, string brand) =>
        $"Subject: {brand} licence renewal for {renewal.EaName}\n\nHello {renewal.Customer},\n\n" +
        $"Your licence for account {renewal.Account} is renewed ({renewal.LicenseType}) until {ExpiryText(renewal.ExpiryTimestamp)}. New activation code:\n\n{renewal.Code}\n\n{brand}";

    public string ProtCopyLedgerCode(IEnumerable<ProtectionRecord> ledger, string id) =>
        ledger.FirstOrDefault(r => r.Id == id)?.Code ?? string.Empty;

    // ── Ledger ─────────────────────────────────────────────────────────────
    public ProtectionLedgerView ProtRenderLedger(IEnumerable<ProtectionRecord> ledger, string search, string statusFilter, long nowUnixSeconds)
    {
        // A record is "active" only while its expiry lies strictly after nowUnixSeconds; at
        // exactly that second it is "expired".
        var all = ledger.Select(r => new ProtectionLedgerRow(r, r.ExpiryTimestamp > nowUnixSeconds ? "active" : "expired")).ToList();
        // The status filter accepts empty or "all". The search matches case-insensitively against
        // six fields, with the trimmed query taken as a substring.
        var rows = all.Where(r => string.IsNullOrWhiteSpace(statusFilter) || statusFilter == "all" || r.Status == statusFilter)
            .Where(r => string.IsNullOrWhiteSpace(search) || new[] { r.Record.Customer, r.Record.Email, r.Record.Account, r.Record.EaName, r.Record.Broker, r.Record.LicenseType }
                .Any(f => f.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase)))
            .ToList();
        // The banner counts active records from the whole ledger, not only the filtered rows. For
        // example, an expiry 3 days away (259,200 s) is within 7 × 86,400 = 604,800 s.
        int expiring = all.Count(r => r.Status == "active" && r.Record.ExpiryTimestamp - nowUnixSeconds <= WarnWindowDays * 86400L);
        return new ProtectionLedgerView(rows, expiring > 0, expiring > 0 ? $"{expiring} licence(s) expire within {WarnWindowDays} days." : string.Empty,
            all.Count == 0 ? "No activation codes issued yet." : rows.Count == 0 ? "No ledger record matches the filter." : string.Empty);
    }

    /// <summary>Finds the ledger record whose watermark contains the query (a leaked copy's trace).</summary>
    public ProtectionRecord? ProtLookupWatermark(IEnumerable<ProtectionRecord> ledger, string query) =>
        string.IsNullOrWhiteSpace(query) ? null
            : ledger.FirstOrDefault(r => r.WatermarkHex.Length > 0 && query.Contains(r.WatermarkHex, StringComparison.OrdinalIgnoreCase));

    public string ProtExportLedgerJson(IEnumerable<ProtectionRecord> ledger) => JsonSerializer.Serialize(ledger.ToList(), JsonOptions);

    /// <summary>
    /// Every field is quoted with inner quotes doubled, and timestamps are written as UTC dates.
    /// </summary>
    public string ProtExportLedgerCsv(IEnumerable<ProtectionRecord> ledger)
    {
        static string Q(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";
        var sb = new StringBuilder("Id,LicensorId,Customer,Email,Account,Broker,Server,EaName,LicenseType,Issued,Expiry,Nonce,Code,Notes,WatermarkHex,RenewedFrom\n");
        foreach (var r in ledger)
            sb.AppendJoin(',', new[] { r.Id, r.LicensorId, r.Customer, r.Email, r.Account, r.Broker, r.Server, r.EaName, r.LicenseType,
                ExpiryText(r.IssuedTimestamp), ExpiryText(r.ExpiryTimestamp), r.Nonce, r.Code, r.Notes, r.WatermarkHex, r.RenewedFrom }.Select(Q)).Append('\n');
        return sb.ToString();
    }

    /// <summary>
    /// A JSON literal null deserializes to null and is reported as a JsonException, so callers only
    /// handle one kind of failure.
    /// </summary>
    public IEnumerable<ProtectionRecord> ProtImportLedgerJson(string json) =>
        JsonSerializer.Deserialize<List<ProtectionRecord>>(json) ?? throw new JsonException("The ledger JSON is empty.");

    /// <summary>Reads the ledger file, falling back to its ".bak" copy when the main file is missing or damaged.</summary>
    public IEnumerable<ProtectionRecord> NhsRestoreLedger(string ledgerPath)
    {
        // The backup is read only for an IO or JSON failure and only when the ".bak" file exists;
        // otherwise the original exception propagates.
        try
        {
            return ProtImportLedgerJson(File.ReadAllText(ledgerPath));
        }
        catch (Exception ex) when (ex is IOException or JsonException && File.Exists(ledgerPath + ".bak"))
        {
            return ProtImportLedgerJson(File.ReadAllText(ledgerPath + ".bak"));
        }
    }

    // ── MQL5 block ─────────────────────────────────────────────────────────
    /// <summary>A random lowercase hex string of <paramref name="length"/> characters (8 when it is no number).</summary>
    public string RName(string prefix, string length)
    {
        // n/2+1 random bytes give at least n+1 hex characters, which are then cut to n. For
        // example, n=8 takes 5 bytes, makes 10 characters and keeps 8.
        int n = int.TryParse(length, out int parsed) && parsed > 0 ? parsed : 8;
        return Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(n / 2 + 1))[..n];
    }

    /// <summary>
    /// The MQL5 block: an input for the activation code, the signing key, an HMAC-SHA256 built on
    /// CryptEncode(CRYPT_HASH_SHA256) and ProtCheckLicense(), which checks account, expiry, clock
    /// rollback and signature the same way <see cref="VerifyCode"/> does.
    /// </summary>
    public string ProtBuildProtectionBlock(string account, string eaName, string licenseType, long expiryUnix, string nonce, string variableName, IReadOnlyDictionary<string, object?> options)
    {
        // Emits the MQL5 licence block for one account and EA, with optional expiry,
        // clock-rollback and init-log checks chosen through the options.
        var key = _key ?? throw new InvalidOperationException("Activate an identity first.");
        // An option that is missing or not a bool counts as enabled, so only an explicit false
        // turns a check off.
        bool Opt(string name) => options.GetValueOrDefault(name) is not bool b || b;
        int warnDays = Convert.ToInt32(options.GetValueOrDefault("warnDays") ?? WarnWindowDays, CultureInfo.InvariantCulture);
        string var = string.IsNullOrWhiteSpace(variableName) ? "Lic" : variableName.Trim();
        var sb = new StringBuilder();
        // The MQL5 HMAC puts the key into a 64-byte block parsed from lowercase hex, which matches
        // ToHexStringLower. It uses the standard ipad/opad bytes and drops the terminating null
        // that StringToCharArray counts. The account part must equal the terminal's login.
        sb.Append(CultureInfo.InvariantCulture, $$"""
            {{CommercialEaProtectionAdapter.Marker}}
            // Licensor {{_licensorId}} | {{licenseType}} | issued for {{account}} until {{ExpiryText(expiryUnix)}} | build {{nonce}}
            input string {{var}} = ""; // Activation code
            string ProtEaName = "{{eaName.Trim().Replace("\"", "")}}";
            string ProtKeyHex = "{{Convert.ToHexStringLower(key)}}";
            string ProtWatermark = "{{Watermark(account.Trim(), eaName.Trim())}}";
            string ProtHmacHex(string msg)
              {
               uchar k[64], ipad[], opad[], m[], none[], ih[], oh[];
               ArrayInitialize(k,0);
               for(int i=0;i<StringLen(ProtKeyHex);i++)
             {
              ushort c=StringGetCharacter(ProtKeyHex,i);
              k[i/2]=(uchar)(k[i/2]*16+(c>='a' ? c-'a'+10 : c-'0'));
             }
               ArrayResize(ipad,64); ArrayResize(opad,64);
               for(int i=0;i<64;i++) { ipad[i]=(uchar)(k[i]^0x36); opad[i]=(uchar)(k[i]^0x5c); }
               int len=StringToCharArray(msg,m,0,WHOLE_ARRAY,CP_UTF8)-1;
               ArrayResize(m,len);
               ArrayCopy(ipad,m,64);
               if(CryptEncode(CRYPT_HASH_SHA256,ipad,none,ih)<=0) return("");
               ArrayCopy(opad,ih,64);
               if(CryptEncode(CRYPT_HASH_SHA256,opad,none,oh)<=0) return("");
               string hex="";
               for(int i=0;i<ArraySize(oh);i++) hex+=StringFormat("%02x",oh[i]);
               return(hex);
              }
            bool ProtCheckLicense()
              {
               string p[];
               if(StringSplit({{var}},'-',p)!=4) return(false);
               if(p[0]!=IntegerToString(AccountInfoInteger(ACCOUNT_LOGIN))) return(false);
               long expiry=StringToInteger(p[1]);

            """);
        if (Opt("expiry")) sb.AppendLine("   if(expiry<(long)TimeCurrent()) return(false);");
        // The last local time is stored in a terminal global variable named after the watermark.
        // The check fails when the clock reads more than a day earlier than the last value seen.
        if (Opt("rollback"))
            sb.AppendLine("""
                   string gv="ProtLastSeen_"+ProtWatermark;
                   if(GlobalVariableCheck(gv) && (long)TimeLocal()+86400<(long)GlobalVariableGet(gv)) return(false);
                   GlobalVariableSet(gv,(double)TimeLocal());
                """.TrimEnd());
        // The signed message is rebuilt in the same order as Sign, so an EA name with quotes only
        // verifies when the quotes were also removed when the code was signed.
        sb.AppendLine(CultureInfo.InvariantCulture, $$"""
               if(ProtHmacHex(p[0]+"|"+ProtEaName+"|"+p[1]+"|"+p[2])!=p[3]) return(false);
               if(expiry-(long)TimeCurrent()<{{warnDays}}*86400) Print("Licence expires on ",TimeToString((datetime)expiry,TIME_DATE));
               return(true);
              }
            bool ProtCheckInit()
              {
               bool ok=ProtCheckLicense();
            """);
        if (Opt("logInit")) sb.AppendLine("   Print(\"Licence check: \",ok ? \"valid\" : \"invalid\",\" (\",ProtWatermark,\")\");");
        // In "warn" mode an invalid licence only raises an alert and ProtCheckInit still returns
        // true; any other mode returns the check result.
        sb.AppendLine(string.Equals(options.GetValueOrDefault("failMode") as string, "warn", StringComparison.OrdinalIgnoreCase)
            ? "   if(!ok) Alert(ProtEaName,\": licence invalid\");\n   return(true);\n  }"
            : "   if(!ok) Alert(ProtEaName,\": licence invalid - the EA stops\");\n   return(ok);\n  }");
        return sb.ToString();
    }

    // ── Helpers ────────────────────────────────────────────────────────────
    private void SetKey(byte[] key, string brand, string salt)
    {
        _key = key;
        _brand = brand;
        _salt = salt;
        // The licensor id is the first 16 uppercase hex characters of SHA-256 over the key, so the
        // same key always produces the same id.
        _licensorId = "LIC-" + Convert.ToHexString(SHA256.HashData(key))[..16];
    }

    /// <summary>
    /// The licensor id is shown only while a key is loaded, and a status passed in replaces the
    /// default "Identity active" text.
    /// </summary>
    private EaEnhancementState Fill(EaEnhancementState state, string? status = null)
    {
        state.IdentityLoaded = _key is not null;
        state.Brand = _brand;
        state.Salt = _salt;
        state.LicensorId = _key is null ? string.Empty : _licensorId;
        state.Status = status ?? $"Identity active: {_brand} ({_licensorId})";
        return state;
    }

    /// <summary>
    /// The code is the plain head plus an HMAC over a message that also contains the EA name. The
    /// EA name is not in the code itself, so a verifier must supply it.
    /// </summary>
    private string Sign(string account, string eaName, long expiry, string nonce)
    {
        var key = _key ?? throw new InvalidOperationException("Activate an identity first.");
        string head = $"{account}-{expiry.ToString(CultureInfo.InvariantCulture)}-{nonce}";
        string msg = $"{account}|{eaName}|{expiry.ToString(CultureInfo.InvariantCulture)}|{nonce}";
        return head + "-" + Convert.ToHexStringLower(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(msg)));
    }

    /// <summary>
    /// A keyed 16-character trace of account and EA that is stored in the ledger and embedded in
    /// the block; it is empty while no key is loaded.
    /// </summary>
    private string Watermark(string account, string eaName) =>
        _key is null ? string.Empty : Convert.ToHexStringLower(HMACSHA256.HashData(_key, Encoding.UTF8.GetBytes($"wm|{account}|{eaName}")))[..16];

    /// <summary>
    /// Dates count from the given day, and an unknown type maps to an empty string.
    /// </summary>
    private static string ExpiryFrom(string licenseType, DateTime from) => (licenseType ?? string.Empty).Trim().ToUpperInvariant() switch
    {
        "TRIAL" => from.AddDays(14).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        "MONTHLY" => from.AddMonths(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        "QUARTERLY" => from.AddMonths(3).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        "ANNUAL" => from.AddYears(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        "LIFETIME" => "2099-12-31",
        _ => string.Empty,
    };

    /// <summary>
    /// Renders Unix seconds as a UTC calendar date.
    /// </summary>
    private static string ExpiryText(long unix) => DateTimeOffset.FromUnixTimeSeconds(unix).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
