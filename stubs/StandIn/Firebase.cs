// Stands in for Firebase Auth (identitytoolkit.googleapis.com: v1/accounts:signUp, :signInWithPassword, :update;
// securetoken.googleapis.com: v1/token) and Cloud Firestore's REST API (firestore.googleapis.com:
// v1/projects/{project}/databases/(default)/documents: get, list, patch, delete, :runQuery, :commit), as ModLaunch's
// Account and its social code (Hub, Servers, Teams, Ledger) use them. It keeps nothing on disk: accounts, tokens and
// each project's documents live in memory while it runs. Id tokens are opaque random strings that live tokenSeconds
// (the configuration value, --tokenSeconds N; 3600 by default); refresh tokens live as long as the process.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

static class Firebase
{
    /// <summary>JSON as Google writes it: UTF-8 text left as it is, not \u-escaped.</summary>
    static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>The project number the secure-token service answers with.</summary>
    const string ProjectNumber = "100000000000";

    const string Letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

    sealed class User(string uid, string email, string password)
    {
        public string Uid { get; } = uid;
        public string Email { get; } = email;
        public string Password { get; } = password;
        public string Name { get; set; } = "";
    }

    /// <summary>A request that fails, with the answer the service gives.</summary>
    sealed class Fail(IResult answer) : Exception
    {
        public IResult Answer { get; } = answer;
    }

    // One lock guards all that follows, so a commit is all or nothing and a read sees whole commits.
    static readonly Lock Gate = new();
    static readonly Dictionary<string, User> Users = new();                                     // by email
    static readonly Dictionary<string, (string Uid, DateTime Expires)> IdTokens = new();
    static readonly Dictionary<string, string> RefreshTokens = new();                           // to the uid
    static readonly Dictionary<string, JsonObject> Documents = new(StringComparer.Ordinal);     // by full name
    static DateTime last;
    static int lifetime = 3600;

    public static void Map(WebApplication web)
    {
        lifetime = int.TryParse(web.Configuration["tokenSeconds"], out var s) && s > 0 ? s : 3600;
        Console.WriteLine($"firebase: accounts, id tokens ({lifetime} s) and firestore documents, in memory");

        // A new account with email and password, signed in.
        web.MapPost("/v1/accounts:signUp", (HttpRequest r) => Answer(async () =>
        {
            var b = await AuthBody(r);
            // Email is required here, so a sign-up with no email and password gives MISSING_EMAIL.
            // Firebase instead makes an anonymous account from such a call.
            var email = Email(b);
            var password = Str(b["password"]);
            if (string.IsNullOrEmpty(password)) throw Auth("MISSING_PASSWORD");
            if (password.Length < 6) throw Auth("WEAK_PASSWORD : Password should be at least 6 characters");
            lock (Gate)
            {
                if (Users.ContainsKey(email)) throw Auth("EMAIL_EXISTS");
                var user = new User(RandomNumberGenerator.GetString(Letters, 28), email, password) { Name = Str(b["displayName"]) ?? "" };
                Users[email] = user;
                return Signed(new JsonObject { ["kind"] = "identitytoolkit#SignupNewUserResponse" }, user, NewRefreshToken(user.Uid));
            }
        }));

        // Sign-in with email and password.
        web.MapPost("/v1/accounts:signInWithPassword", (HttpRequest r) => Answer(async () =>
        {
            var b = await AuthBody(r);
            var email = Email(b);
            var password = Str(b["password"]);
            if (string.IsNullOrEmpty(password)) throw Auth("MISSING_PASSWORD");
            lock (Gate)
            {
                // An unknown email and a wrong password give the same INVALID_LOGIN_CREDENTIALS,
                // as Firebase answers with email enumeration protection on. Firebase also slows
                // repeated failures with TOO_MANY_ATTEMPTS_TRY_LATER, and there is no such limit
                // here.
                if (!Users.TryGetValue(email, out var user) || user.Password != password) throw Auth("INVALID_LOGIN_CREDENTIALS");
                var answer = Signed(new JsonObject { ["kind"] = "identitytoolkit#VerifyPasswordResponse" }, user, NewRefreshToken(user.Uid));
                answer["registered"] = true;
                return answer;
            }
        }));

        // The profile of the id token's account: displayName set, or removed with deleteAttribute ["DISPLAY_NAME"].
        web.MapPost("/v1/accounts:update", (HttpRequest r) => Answer(async () =>
        {
            var b = await AuthBody(r);
            lock (Gate)
            {
                if (Str(b["idToken"]) is not { } token || !IdTokens.TryGetValue(token, out var t) || t.Expires <= DateTime.UtcNow
                    || Users.Values.FirstOrDefault(u => u.Uid == t.Uid) is not { } user)
                    throw Auth("INVALID_ID_TOKEN");
                // Only the display name can change in this stub. Email, password and the other
                // fields Firebase's accounts:update takes are ignored.
                if (Str(b["displayName"]) is { } name) user.Name = name;
                if ((b["deleteAttribute"] as JsonArray ?? []).Any(a => Str(a) == "DISPLAY_NAME")) user.Name = "";
                var answer = new JsonObject
                {
                    ["kind"] = "identitytoolkit#SetAccountInfoResponse", ["localId"] = user.Uid, ["email"] = user.Email,
                    ["displayName"] = user.Name,
                    ["providerUserInfo"] = new JsonArray(new JsonObject
                    {
                        ["providerId"] = "password", ["displayName"] = user.Name, ["federatedId"] = user.Email, ["email"] = user.Email,
                    }),
                    ["passwordHash"] = "UkVEQUNURUQ=", ["emailVerified"] = false,
                };
                return b["returnSecureToken"] is JsonValue v && v.GetValueKind() == JsonValueKind.True
                    ? Signed(answer, user, NewRefreshToken(user.Uid)) : answer;
            }
        }));

        // The secure-token service: a new id token for a refresh token, asked as a form or as JSON.
        web.MapPost("/v1/token", (HttpRequest r) => Answer(async () =>
        {
            if (string.IsNullOrWhiteSpace(r.Query["key"])) throw BadKey();
            string? grant, refresh;
            if (r.HasFormContentType)
            {
                var form = await r.ReadFormAsync();
                (grant, refresh) = (form["grant_type"].ToString(), form["refresh_token"].ToString());
            }
            else
            {
                var b = Body(await new StreamReader(r.Body).ReadToEndAsync());
                (grant, refresh) = (Str(b["grant_type"]), Str(b["refresh_token"]));
            }
            if (grant != "refresh_token") throw Secure("INVALID_GRANT_TYPE");
            if (string.IsNullOrEmpty(refresh)) throw Secure("MISSING_REFRESH_TOKEN");
            lock (Gate)
            {
                if (!RefreshTokens.TryGetValue(refresh, out var uid)) throw Secure("INVALID_REFRESH_TOKEN");
                var id = NewIdToken(uid);
                // project_id is the same fixed number whatever project or key the request names.
                // Firebase answers with the number of the project the API key belongs to.
                return new JsonObject
                {
                    ["access_token"] = id, ["expires_in"] = lifetime.ToString(CultureInfo.InvariantCulture), ["token_type"] = "Bearer",
                    ["refresh_token"] = refresh, ["id_token"] = id, ["user_id"] = uid, ["project_id"] = ProjectNumber,
                };
            }
        }));

        // Cloud Firestore: get, list, patch and delete on a path; :commit on the documents root; :runQuery on the root or
        // under a document. Every request needs a live id token.
        web.MapMethods("/v1/projects/{project}/databases/{database}/{**rest}", ["GET", "PATCH", "DELETE", "POST"],
            (HttpRequest r, string project, string database, string rest) => Answer(async () =>
            {
                var text = await new StreamReader(r.Body).ReadToEndAsync();
                // Only a live id token is checked here. The project and database in the path are
                // taken as given and made on first write, and no security rules are applied.
                // Firestore answers NOT_FOUND for a database that does not exist and judges each
                // read and write by the project's rules.
                Bearer(r);
                var root = $"projects/{project}/databases/{database}/documents";
                string path, verb = "";
                if (rest == "documents" || rest.StartsWith("documents:", StringComparison.Ordinal))
                    (path, verb) = ("", rest.Length > 10 ? rest[10..] : "");
                else if (rest.StartsWith("documents/", StringComparison.Ordinal))
                {
                    path = rest[10..];
                    var colon = path.LastIndexOf(':');
                    if (colon > path.LastIndexOf('/') && path[(colon + 1)..] is "runQuery" or "commit")
                        (path, verb) = (path[..colon], path[(colon + 1)..]);
                }
                else throw Store(404, "NOT_FOUND", $"No such resource: {rest}");
                var parts = path == "" ? [] : path.Split('/');
                if (parts.Any(p => p == "")) throw Store(400, "INVALID_ARGUMENT", $"Invalid path: {path}");
                var name = parts.Length == 0 ? root : root + "/" + path;
                var document = parts.Length > 0 && parts.Length % 2 == 0;
                // Only runQuery and commit are known as verbs. Firestore's other document calls,
                // such as beginTransaction, rollback, batchGet and listCollectionIds, fall to the
                // last arm and get 400 here.
                JsonNode answer = (r.Method, verb) switch
                {
                    ("POST", "runQuery") when parts.Length % 2 == 0 => RunQuery(name, Body(text)),
                    ("POST", "commit") when parts.Length == 0 => Commit(root, Body(text)),
                    ("GET", "") when document => Get(name),
                    ("GET", "") when parts.Length % 2 == 1 => List(name, r.Query),
                    ("PATCH", "") when document => Patch(name, Body(text), r.Query),
                    ("DELETE", "") when document => Delete(name, r.Query),
                    _ => throw Store(400, "INVALID_ARGUMENT", $"{r.Method} is not supported on {name}{(verb == "" ? "" : ":" + verb)}"),
                };
                return answer;
            }));
    }

    // ── Auth ───────────────────────────────────────────────────────────────────

    /// <summary>The JSON body of an identity-toolkit call, which needs an API key.</summary>
    static async Task<JsonObject> AuthBody(HttpRequest r)
    {
        // Any key that is not blank passes. Firebase rejects a key that is not valid, with the
        // same error BadKey builds.
        if (string.IsNullOrWhiteSpace(r.Query["key"])) throw BadKey();
        return Body(await new StreamReader(r.Body).ReadToEndAsync());
    }

    /// <summary>The request's email, lowercased as Firebase keeps it.</summary>
    static string Email(JsonObject b)
    {
        var email = Str(b["email"])?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(email)) throw Auth("MISSING_EMAIL");
        if (!Regex.IsMatch(email, @"^[^@\s]+@[^@\s.]+(\.[^@\s.]+)*$")) throw Auth("INVALID_EMAIL");
        return email;
    }

    /// <summary>The answer with the account and a new id token, the refresh token and their life added.</summary>
    static JsonObject Signed(JsonObject answer, User user, string refresh)
    {
        answer["localId"] = user.Uid;
        answer["email"] = user.Email;
        answer["displayName"] = user.Name;
        answer["idToken"] = NewIdToken(user.Uid);
        answer["refreshToken"] = refresh;
        answer["expiresIn"] = lifetime.ToString(CultureInfo.InvariantCulture);
        return answer;
    }

    /// <summary>A new id token for the uid, living tokenSeconds; the ones that ran out are forgotten.</summary>
    static string NewIdToken(string uid)
    {
        var now = DateTime.UtcNow;
        foreach (var dead in IdTokens.Where(t => t.Value.Expires <= now).Select(t => t.Key).ToList()) IdTokens.Remove(dead);
        // The id token is an opaque random string looked up in IdTokens. Firebase's id tokens are
        // signed JWTs whose claims (uid, expiry) a client can decode. Code that reads claims out
        // of the token works only against Firebase.
        var token = RandomNumberGenerator.GetString(Letters + "-_", 180);
        IdTokens[token] = (uid, now.AddSeconds(lifetime));
        return token;
    }

    static string NewRefreshToken(string uid)
    {
        var token = "AMf-" + RandomNumberGenerator.GetString(Letters + "-_", 160);
        RefreshTokens[token] = uid;
        return token;
    }

    /// <summary>The request's bearer token is a live id token: none is 403, an unknown or expired one 401.</summary>
    static void Bearer(HttpRequest r)
    {
        var header = r.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : "";
        if (token == "") throw Store(403, "PERMISSION_DENIED", "Missing or insufficient permissions.");
        lock (Gate)
            if (!IdTokens.TryGetValue(token, out var t) || t.Expires <= DateTime.UtcNow)
                throw Store(401, "UNAUTHENTICATED", "Request had invalid authentication credentials. Expected OAuth 2 access token, "
                    + "login cookie or other valid authentication credential. See https://developers.google.com/identity/sign-in/web/devconsole-project.");
    }

    // ── Firestore's calls ──────────────────────────────────────────────────────

    static JsonObject Get(string name)
    {
        // Only the name is read. Firestore's get also honours mask.fieldPaths, readTime and
        // transaction, which this stub ignores, so the whole document always comes back.
        lock (Gate)
            return Documents.TryGetValue(name, out var doc) ? doc.DeepClone().AsObject()
                : throw Store(404, "NOT_FOUND", $"Document \"{name}\" not found.");
    }

    /// <summary>A collection's direct children by id, a page of pageSize from the index pageToken.</summary>
    static JsonObject List(string collection, IQueryCollection query)
    {
        var size = int.TryParse(query["pageSize"], out var n) && n > 0 ? n : int.MaxValue;
        var from = int.TryParse(query["pageToken"], out var t) && t > 0 ? t : 0;
        List<JsonObject> children;
        lock (Gate)
            children = [.. Documents.Where(d => d.Key.StartsWith(collection + "/", StringComparison.Ordinal)
                    && d.Key.IndexOf('/', collection.Length + 1) < 0)
                .OrderBy(d => d.Key, StringComparer.Ordinal).Select(d => d.Value.DeepClone().AsObject())];
        var page = children.Skip(from).Take(size).ToList();
        var answer = new JsonObject();
        if (page.Count > 0) answer["documents"] = new JsonArray([.. page.Select(d => (JsonNode)d)]);
        // The next page token is the plain index of the next child, for example "20" after a first
        // page of 20. Firestore's tokens are opaque, so a client must pass back the one it got
        // rather than build its own.
        if (from + page.Count < children.Count) answer["nextPageToken"] = (from + page.Count).ToString(CultureInfo.InvariantCulture);
        return answer;
    }

    /// <summary>Writes the body's fields: all of them, or only the updateMask.fieldPaths given.</summary>
    static JsonObject Patch(string name, JsonObject body, IQueryCollection query)
    {
        List<string>? mask = null;
        if (query.ContainsKey("updateMask.fieldPaths")) mask = [.. query["updateMask.fieldPaths"].OfType<string>()];
        var pre = Precondition(query);
        lock (Gate)
        {
            var old = Documents.GetValueOrDefault(name);
            Check(pre, old, name, "update");
            // No limit is put on a document's size or depth here. Firestore refuses documents over
            // its size limit and maps nested too deeply, so a write that passes in this stub can
            // fail there.
            var doc = Build(name, old, body["fields"] as JsonObject, mask, null, Tick(), []);
            Documents[name] = doc;
            return doc.DeepClone().AsObject();
        }
    }

    static JsonObject Delete(string name, IQueryCollection query)
    {
        var pre = Precondition(query);
        lock (Gate)
        {
            Check(pre, Documents.GetValueOrDefault(name), name, "delete");
            Documents.Remove(name);
        }
        return new JsonObject();
    }

    /// <summary>The currentDocument.exists and currentDocument.updateTime query values, as a write's precondition.</summary>
    static JsonObject Precondition(IQueryCollection query)
    {
        var pre = new JsonObject();
        if (bool.TryParse(query["currentDocument.exists"].ToString(), out var exists)) pre["exists"] = exists;
        if (query["currentDocument.updateTime"].ToString() is { Length: > 0 } time) pre["updateTime"] = time;
        return pre;
    }

    /// <summary>All the writes or none: each is checked and built on what the ones before it left, and the documents
    /// change only when every one has passed.</summary>
    static JsonObject Commit(string root, JsonObject body)
    {
        // The commit's transaction field is ignored, and there is no beginTransaction to make one.
        // A read inside a Firestore transaction locks what it read until the commit, and nothing
        // here does so. The only guard is the one lock, and precondition checks run against
        // whatever is current at commit time.
        lock (Gate)
        {
            var now = Tick();
            var staged = new Dictionary<string, JsonObject?>(StringComparer.Ordinal);
            JsonObject? Current(string name) => staged.TryGetValue(name, out var d) ? d : Documents.GetValueOrDefault(name);
            var results = new JsonArray();
            foreach (var node in body["writes"] as JsonArray ?? [])
            {
                var w = node as JsonObject ?? throw Store(400, "INVALID_ARGUMENT", "A write must be an object.");
                string name;
                JsonObject? doc;
                var transformResults = new JsonArray();
                if (w["update"] is JsonObject update)
                {
                    name = Name(root, Str(update["name"]));
                    var old = Current(name);
                    Check(w["currentDocument"], old, name, "update");
                    doc = Build(name, old, update["fields"] as JsonObject, Mask(w["updateMask"]), w["updateTransforms"] as JsonArray, now, transformResults);
                }
                else if (w["delete"] is JsonValue delete)
                {
                    name = Name(root, Str(delete));
                    Check(w["currentDocument"], Current(name), name, "delete");
                    doc = null;
                }
                else if (w["transform"] is JsonObject transform)
                {
                    name = Name(root, Str(transform["document"]));
                    var old = Current(name);
                    Check(w["currentDocument"], old, name, "update");
                    doc = Build(name, old, old?["fields"] as JsonObject, [], transform["fieldTransforms"] as JsonArray, now, transformResults);
                }
                else throw Store(400, "INVALID_ARGUMENT", "A write needs one of update, delete or transform.");
                staged[name] = doc;
                var result = new JsonObject();
                if (doc is not null) result["updateTime"] = (string?)doc["updateTime"];
                if (transformResults.Count > 0) result["transformResults"] = transformResults;
                results.Add(result);
            }
            foreach (var (name, doc) in staged)
                if (doc is null) Documents.Remove(name);
                else Documents[name] = doc;
            var answer = new JsonObject();
            if (results.Count > 0) answer["writeResults"] = results;
            answer["commitTime"] = Stamp(now);
            return answer;
        }
    }

    /// <summary>The documents of one collection id under the parent (directly, or at any depth with allDescendants) that
    /// pass where, in orderBy's order (then by name), offset and limit applied, with select's fields only.</summary>
    static JsonArray RunQuery(string parent, JsonObject body)
    {
        var q = body["structuredQuery"] as JsonObject ?? throw Store(400, "INVALID_ARGUMENT", "runQuery needs a structuredQuery.");
        var from = (q["from"] as JsonArray ?? []).OfType<JsonObject>().ToList();
        if (from.Count != 1) throw Store(400, "INVALID_ARGUMENT", "A query needs exactly one collection in from.");
        var collection = Str(from[0]["collectionId"]);
        var descendants = from[0]["allDescendants"] is JsonValue all && all.GetValueKind() == JsonValueKind.True;
        var order = new List<(string Path, bool Down)>();
        foreach (var o in (q["orderBy"] as JsonArray ?? []).OfType<JsonObject>())
            order.Add((Str(o["field"]?["fieldPath"]) ?? throw Store(400, "INVALID_ARGUMENT", "orderBy needs a field."),
                Str(o["direction"]) == "DESCENDING"));
        // As Firestore orders: the explicit order, then the inequality filters' fields, then the name.
        var implicitDown = order.Count > 0 && order[^1].Down;
        foreach (var f in Inequalities(q["where"]).Distinct().Order(StringComparer.Ordinal).ToList())
            if (!order.Any(o => o.Path == f)) order.Add((f, implicitDown));
        if (!order.Any(o => o.Path == "__name__")) order.Add(("__name__", implicitDown));

        List<JsonObject> found;
        string readTime;
        lock (Gate)
        {
            readTime = Stamp(Tick());
            // Any mix of filters and orders runs here. Firestore needs a composite index for many
            // such queries and answers FAILED_PRECONDITION until one exists, so a query that works
            // in this stub may not work there.
            found = [.. Documents.Values.Where(d => Under(d, parent, collection, descendants) && Match(d, q["where"])
                    && order.All(o => Field(d, o.Path) is not null))
                .Select(d => d.DeepClone().AsObject())];
        }
        found.Sort((a, b) =>
        {
            foreach (var (path, down) in order)
                if (Compare(Field(a, path)!, Field(b, path)!) is var c and not 0) return down ? -c : c;
            return 0;
        });
        // Only offset and limit cut the rows. Firestore's startAt and endAt cursors are ignored,
        // so a query paged by cursor gets its first page again here.
        var rows = found.Skip(Math.Max(0, Count(q["offset"]) ?? 0)).Take(Count(q["limit"]) is int limit and >= 0 ? limit : int.MaxValue);

        var keep = q["select"] is JsonObject select
            ? (select["fields"] as JsonArray ?? []).Select(f => Str(f?["fieldPath"])).OfType<string>().Where(p => p != "__name__").Select(FieldPath).ToList()
            : null;
        var answer = new JsonArray();
        foreach (var doc in rows)
        {
            if (keep is not null)
            {
                var fields = doc["fields"] as JsonObject;
                var kept = new JsonObject();
                foreach (var path in keep)
                    if (At(fields, path) is { } v) Put(kept, path, v.DeepClone().AsObject());
                doc.Remove("fields");
                if (kept.Count > 0) doc["fields"] = kept;
            }
            answer.Add(new JsonObject { ["document"] = doc, ["readTime"] = readTime });
        }
        if (answer.Count == 0) answer.Add(new JsonObject { ["readTime"] = readTime });
        return answer;
    }

    /// <summary>The document is in a collection named collection (any, when null) right under parent, or at any depth.</summary>
    static bool Under(JsonObject doc, string parent, string? collection, bool descendants)
    {
        var name = (string)doc["name"]!;
        if (!name.StartsWith(parent + "/", StringComparison.Ordinal)) return false;
        var rest = name[(parent.Length + 1)..].Split('/');
        return (collection is null || rest[^2] == collection) && (descendants || rest.Length == 2);
    }

    /// <summary>The fields a filter compares by order, which the query is then implicitly ordered by.</summary>
    static IEnumerable<string> Inequalities(JsonNode? filter)
    {
        if (filter?["compositeFilter"]?["filters"] is JsonArray filters)
            foreach (var f in filters.SelectMany(Inequalities)) yield return f;
        if (filter?["fieldFilter"] is JsonObject ff && Str(ff["op"]) is "LESS_THAN" or "LESS_THAN_OR_EQUAL" or "GREATER_THAN"
            or "GREATER_THAN_OR_EQUAL" or "NOT_EQUAL" or "NOT_IN" && Str(ff["field"]?["fieldPath"]) is { } path)
            yield return path;
    }

    /// <summary>Whether the document passes the filter: a fieldFilter, a unaryFilter or a compositeFilter (AND, OR).
    /// A field the document lacks passes no filter; ordering operators compare values of one type only.</summary>
    static bool Match(JsonObject doc, JsonNode? filter)
    {
        if (filter is null) return true;
        if (filter["compositeFilter"] is JsonObject composite)
        {
            var filters = (composite["filters"] as JsonArray ?? []).ToList();
            return Str(composite["op"]) switch
            {
                "AND" => filters.All(f => Match(doc, f)),
                "OR" => filters.Any(f => Match(doc, f)),
                var op => throw Store(400, "INVALID_ARGUMENT", $"Unknown composite filter operator: {op}"),
            };
        }
        if (filter["fieldFilter"] is JsonObject field)
        {
            var have = Field(doc, Str(field["field"]?["fieldPath"]));
            var want = Value(field["value"]);
            return Str(field["op"]) switch
            {
                "EQUAL" => have is not null && Equal(have, want),
                "NOT_EQUAL" => have is not null && Kind(have) != "nullValue" && !Equal(have, want),
                "LESS_THAN" => have is not null && Rank(have) == Rank(want) && Compare(have, want) < 0,
                "LESS_THAN_OR_EQUAL" => have is not null && Rank(have) == Rank(want) && Compare(have, want) <= 0,
                "GREATER_THAN" => have is not null && Rank(have) == Rank(want) && Compare(have, want) > 0,
                "GREATER_THAN_OR_EQUAL" => have is not null && Rank(have) == Rank(want) && Compare(have, want) >= 0,
                "ARRAY_CONTAINS" => have is not null && Elements(have).Any(e => Equal(e, want)),
                "IN" => have is not null && Elements(want).Any(e => Equal(have, e)),
                "NOT_IN" => have is not null && Kind(have) != "nullValue" && !Elements(want).Any(e => Equal(have, e)),
                "ARRAY_CONTAINS_ANY" => have is not null && Elements(have).Any(e => Elements(want).Any(x => Equal(e, x))),
                var op => throw Store(400, "INVALID_ARGUMENT", $"Unknown field filter operator: {op}"),
            };
        }
        if (filter["unaryFilter"] is JsonObject unary)
        {
            var have = Field(doc, Str(unary["field"]?["fieldPath"]));
            var nan = Number(have) is { Integer: false } n && double.IsNaN(n.Double);
            return Str(unary["op"]) switch
            {
                "IS_NULL" => have is not null && Kind(have) == "nullValue",
                "IS_NOT_NULL" => have is not null && Kind(have) != "nullValue",
                "IS_NAN" => nan,
                "IS_NOT_NAN" => have is not null && !nan,
                var op => throw Store(400, "INVALID_ARGUMENT", $"Unknown unary filter operator: {op}"),
            };
        }
        throw Store(400, "INVALID_ARGUMENT", "A filter needs one of fieldFilter, compositeFilter or unaryFilter.");
    }

    /// <summary>The value at a field path of the document; __name__ is its name as a reference.</summary>
    static JsonObject? Field(JsonObject doc, string? path)
    {
        if (path is null) throw Store(400, "INVALID_ARGUMENT", "A filter or order needs a fieldPath.");
        if (path == "__name__") return new JsonObject { ["referenceValue"] = (string)doc["name"]! };
        return At(doc["fields"] as JsonObject, FieldPath(path));
    }

    // ── Writing a document ─────────────────────────────────────────────────────

    /// <summary>The document a write leaves: the fields given (all of them, or only the mask's paths, a path missing from
    /// the fields being removed), then the transforms, whose results go to results. A write that changes nothing keeps
    /// the old updateTime.</summary>
    static JsonObject Build(string name, JsonObject? old, JsonObject? given, List<string>? mask, JsonArray? transforms,
        DateTime now, JsonArray results)
    {
        var fields = Fields(given);
        var next = fields;
        if (mask is not null)
        {
            next = (old?["fields"] as JsonObject)?.DeepClone().AsObject() ?? new JsonObject();
            foreach (var path in mask.Select(FieldPath))
                if (At(fields, path) is { } v) Put(next, path, v.DeepClone().AsObject());
                else Remove(next, path);
        }
        foreach (var t in transforms ?? [])
            results.Add(Transform(next, t as JsonObject ?? throw Store(400, "INVALID_ARGUMENT", "A transform must be an object."), now));
        var changed = old is null || Canon(old["fields"] ?? new JsonObject()) != Canon(next);
        var doc = new JsonObject { ["name"] = name };
        if (next.Count > 0) doc["fields"] = next;
        doc["createTime"] = (string?)old?["createTime"] ?? Stamp(now);
        doc["updateTime"] = changed ? Stamp(now) : (string?)old!["updateTime"];
        return doc;
    }

    /// <summary>Fails the write when the document does not meet the precondition: exists, or updateTime.</summary>
    static void Check(JsonNode? pre, JsonObject? old, string name, string what)
    {
        if (pre is not JsonObject p) return;
        if (p["exists"] is JsonValue e && e.GetValueKind() is JsonValueKind.True or JsonValueKind.False)
        {
            if (e.GetValue<bool>() && old is null) throw Store(404, "NOT_FOUND", $"No document to {what}: {name}");
            if (!e.GetValue<bool>() && old is not null) throw Store(409, "ALREADY_EXISTS", $"Document already exists: {name}");
        }
        if (p["updateTime"] is { } u)
        {
            var want = Time(u) ?? throw Store(400, "INVALID_ARGUMENT", $"Invalid updateTime precondition: {u.ToJsonString()}");
            if (old is null || Time(old["updateTime"]) != want)
                throw Store(400, "FAILED_PRECONDITION", $"The document {name} was last updated at "
                    + $"{(string?)old?["updateTime"] ?? "(never: it does not exist)"}, not {Stamp(want)}.");
        }
    }

    /// <summary>One transform on the fields; the answer is its result (null for the array ones, as Firestore answers).</summary>
    static JsonObject Transform(JsonObject fields, JsonObject t, DateTime now)
    {
        var path = FieldPath(Str(t["fieldPath"]) ?? throw Store(400, "INVALID_ARGUMENT", "A transform needs a fieldPath."));
        var current = At(fields, path);
        JsonObject next;
        var array = false;
        if (t["setToServerValue"] is { } server)
        {
            if (Str(server) != "REQUEST_TIME") throw Store(400, "INVALID_ARGUMENT", $"Unknown server value: {server.ToJsonString()}");
            next = new JsonObject { ["timestampValue"] = Stamp(now) };
        }
        else if (t["increment"] is { } increment)
        {
            var by = Value(increment);
            var b = Number(by) ?? throw Store(400, "INVALID_ARGUMENT", "increment needs an integerValue or a doubleValue.");
            next = Number(current) is not { } a ? by
                : a.Integer && b.Integer ? new JsonObject { ["integerValue"] = Add(a.Long, b.Long).ToString(CultureInfo.InvariantCulture) }
                : new JsonObject { ["doubleValue"] = Double(a.Double + b.Double) };
        }
        else if (t["maximum"] is { } max) next = Extreme(current, Value(max), 1);
        else if (t["minimum"] is { } min) next = Extreme(current, Value(min), -1);
        else if (t["appendMissingElements"] is { } add)
        {
            var list = Elements(current).Select(e => e.DeepClone().AsObject()).ToList();
            foreach (var e in Elements(Value(new JsonObject { ["arrayValue"] = add.DeepClone() })))
                if (!list.Any(x => Equal(x, e))) list.Add(e.DeepClone().AsObject());
            (next, array) = (Array(list), true);
        }
        else if (t["removeAllFromArray"] is { } remove)
        {
            var gone = Elements(Value(new JsonObject { ["arrayValue"] = remove.DeepClone() })).ToList();
            (next, array) = (Array(Elements(current).Where(x => !gone.Any(g => Equal(x, g))).Select(e => e.DeepClone().AsObject())), true);
        }
        else throw Store(400, "INVALID_ARGUMENT", "A transform needs one of setToServerValue, increment, maximum, minimum, "
            + "appendMissingElements or removeAllFromArray.");
        Put(fields, path, next);
        return array ? new JsonObject { ["nullValue"] = null } : next.DeepClone().AsObject();
    }

    /// <summary>maximum (sign 1) or minimum (sign -1): the operand when the field holds no number, else the greater or lesser.</summary>
    static JsonObject Extreme(JsonObject? current, JsonObject operand, int sign)
    {
        if (Number(operand) is null) throw Store(400, "INVALID_ARGUMENT", "maximum and minimum need an integerValue or a doubleValue.");
        return current is null || Number(current) is null || sign * Compare(operand, current) > 0 ? operand : current.DeepClone().AsObject();
    }

    static long Add(long a, long b)
    {
        try { return checked(a + b); }
        catch (OverflowException) { return b > 0 ? long.MaxValue : long.MinValue; }
    }

    static JsonObject Array(IEnumerable<JsonObject> values)
    {
        var list = new JsonArray([.. values.Select(v => (JsonNode)v)]);
        return new JsonObject { ["arrayValue"] = list.Count == 0 ? new JsonObject() : new JsonObject { ["values"] = list } };
    }

    /// <summary>The document name, which must name a document of this database.</summary>
    static string Name(string root, string? name)
    {
        if (name is null || !name.StartsWith(root + "/", StringComparison.Ordinal))
            throw Store(400, "INVALID_ARGUMENT", $"Document name \"{name}\" is not in the database of the request ({root}).");
        var parts = name[(root.Length + 1)..].Split('/');
        if (parts.Length % 2 != 0 || parts.Any(p => p == "")) throw Store(400, "INVALID_ARGUMENT", $"\"{name}\" is not a document name.");
        return name;
    }

    static List<string>? Mask(JsonNode? mask) => mask is JsonObject m
        ? [.. (m["fieldPaths"] as JsonArray ?? []).Select(p => Str(p) ?? throw Store(400, "INVALID_ARGUMENT", "A field path must be a string."))]
        : null;

    // ── Field paths ────────────────────────────────────────────────────────────

    /// <summary>A field path's names: dotted, a name in backticks holding anything (\` and \\ escaped).</summary>
    static string[] FieldPath(string path)
    {
        var parts = new List<string>();
        var name = new System.Text.StringBuilder();
        var quoted = false;
        for (var i = 0; i < path.Length; i++)
        {
            var c = path[i];
            if (quoted && c == '\\' && i + 1 < path.Length) name.Append(path[++i]);
            else if (c == '`') quoted = !quoted;
            else if (c == '.' && !quoted) { parts.Add(name.ToString()); name.Clear(); }
            else name.Append(c);
        }
        parts.Add(name.ToString());
        if (quoted || parts.Any(p => p == "")) throw Store(400, "INVALID_ARGUMENT", $"Invalid field path: {path}");
        return [.. parts];
    }

    /// <summary>The value at the path, going down through maps; null when it is not there.</summary>
    static JsonObject? At(JsonObject? fields, string[] path)
    {
        JsonObject? value = null;
        foreach (var name in path)
        {
            if (fields?[name] is not JsonObject v) return null;
            value = v;
            fields = (v["mapValue"] as JsonObject)?["fields"] as JsonObject;
        }
        return value;
    }

    /// <summary>Sets the value at the path, making (or replacing with) maps on the way down.</summary>
    static void Put(JsonObject fields, string[] path, JsonObject value)
    {
        foreach (var name in path[..^1])
        {
            if ((fields[name] as JsonObject)?["mapValue"] is not JsonObject map)
            {
                map = new JsonObject();
                fields[name] = new JsonObject { ["mapValue"] = map };
            }
            if (map["fields"] is not JsonObject inner) map["fields"] = inner = new JsonObject();
            fields = inner;
        }
        fields[path[^1]] = value;
    }

    static void Remove(JsonObject fields, string[] path)
    {
        var parent = path.Length == 1 ? fields : (At(fields, path[..^1])?["mapValue"] as JsonObject)?["fields"] as JsonObject;
        parent?.Remove(path[^1]);
    }

    // ── Values ─────────────────────────────────────────────────────────────────

    static JsonObject Fields(JsonObject? given)
    {
        var fields = new JsonObject();
        foreach (var (name, v) in given ?? new JsonObject())
            fields[name] = Value(v);
        return fields;
    }

    /// <summary>A typed value checked and written as Firestore keeps it: integers as strings, timestamps in UTC, empty
    /// arrays and maps as {}.</summary>
    static JsonObject Value(JsonNode? node)
    {
        if (node is not JsonObject { Count: 1 } o) throw Store(400, "INVALID_ARGUMENT", $"A value must have exactly one kind: {node?.ToJsonString()}");
        var (kind, x) = (o.First().Key, o.First().Value);
        JsonNode? value = kind switch
        {
            "nullValue" when x is null || Str(x) == "NULL_VALUE" => null,
            "booleanValue" when x is JsonValue b && b.GetValueKind() is JsonValueKind.True or JsonValueKind.False => b.GetValue<bool>(),
            "integerValue" when Integer(x) is { } l => l.ToString(CultureInfo.InvariantCulture),
            "doubleValue" when DoubleOf(x) is { } d => Double(d),
            "timestampValue" when Time(x) is { } t => Stamp(t),
            "stringValue" or "bytesValue" or "referenceValue" when Str(x) is { } s => s,
            "geoPointValue" when x is JsonObject g && DoubleOf(g["latitude"] ?? 0) is { } lat && DoubleOf(g["longitude"] ?? 0) is { } lng
                => new JsonObject { ["latitude"] = lat, ["longitude"] = lng },
            "arrayValue" when x is JsonObject a => Array((a["values"] as JsonArray ?? []).Select(Value)),
            "mapValue" when x is JsonObject m => Fields(m["fields"] as JsonObject) is { Count: > 0 } f ? new JsonObject { ["fields"] = f } : new JsonObject(),
            _ => throw Store(400, "INVALID_ARGUMENT", $"Invalid value: {o.ToJsonString()}"),
        };
        if (kind == "arrayValue") return value!.AsObject();
        return new JsonObject { [kind] = value };
    }

    static long? Integer(JsonNode? x)
    {
        if (x is not JsonValue v) return null;
        if (v.GetValueKind() == JsonValueKind.Number) return v.TryGetValue<long>(out var n) ? n : null;
        return long.TryParse(Str(v), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var p) ? p : null;
    }

    static double? DoubleOf(JsonNode? x) => x is not JsonValue v ? null
        : v.GetValueKind() == JsonValueKind.Number ? v.GetValue<double>()
        : Str(v) switch
        {
            "NaN" => double.NaN,
            "Infinity" => double.PositiveInfinity,
            "-Infinity" => double.NegativeInfinity,
            var s when double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) => d,
            _ => null,
        };

    /// <summary>A double as proto JSON writes it: a number, or "NaN", "Infinity", "-Infinity".</summary>
    static JsonNode Double(double d) => double.IsFinite(d) ? JsonValue.Create(d)
        : JsonValue.Create(double.IsNaN(d) ? "NaN" : d > 0 ? "Infinity" : "-Infinity")!;

    /// <summary>An RFC 3339 time in UTC, to the microsecond; null when it is not one.</summary>
    static DateTime? Time(JsonNode? x)
    {
        if (Str(x) is not { } s || !Regex.IsMatch(s, @"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d(\.\d{1,9})?(Z|[+-]\d\d:\d\d)$")) return null;
        s = Regex.Replace(s, @"(\.\d{7})\d+", "$1");
        if (!DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t)) return null;
        var ticks = t.UtcTicks;
        return new DateTime(ticks - ticks % 10, DateTimeKind.Utc);
    }

    /// <summary>A time as Firestore writes it: UTC, with 0, 3 or 6 digits of fraction.</summary>
    static string Stamp(DateTime t)
    {
        var micros = t.Ticks % TimeSpan.TicksPerSecond / 10;
        var fraction = micros == 0 ? "" : micros % 1000 == 0 ? $".{micros / 1000:000}" : $".{micros:000000}";
        return t.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture) + fraction + "Z";
    }

    /// <summary>Now, to the microsecond, always later than the time before.</summary>
    static DateTime Tick()
    {
        var now = DateTime.UtcNow;
        now = new DateTime(now.Ticks - now.Ticks % 10, DateTimeKind.Utc);
        last = now > last ? now : last.AddTicks(10);
        return last;
    }

    static string Kind(JsonObject v) => v.First().Key;

    /// <summary>Firestore's order of types: null, booleans, numbers, timestamps, strings, bytes, references, geo points,
    /// arrays, maps.</summary>
    static int Rank(JsonObject v) => Kind(v) switch
    {
        "nullValue" => 0, "booleanValue" => 1, "integerValue" or "doubleValue" => 2, "timestampValue" => 3, "stringValue" => 4,
        "bytesValue" => 5, "referenceValue" => 6, "geoPointValue" => 7, "arrayValue" => 8, _ => 9,
    };

    static (bool Integer, long Long, double Double)? Number(JsonObject? v) => v is null ? null : Kind(v) switch
    {
        "integerValue" when Integer(v["integerValue"]) is { } l => (true, l, l),
        "doubleValue" when DoubleOf(v["doubleValue"]) is { } d => (false, 0, d),
        _ => null,
    };

    static bool Equal(JsonObject a, JsonObject b) => Compare(a, b) == 0;

    /// <summary>Values compared as Firestore orders them: by type, then integers and doubles as numbers (NaN first),
    /// timestamps as times, strings and bytes ordinally, references by path segment, arrays and maps element by element.</summary>
    static int Compare(JsonObject a, JsonObject b)
    {
        var (ra, rb) = (Rank(a), Rank(b));
        if (ra != rb) return ra.CompareTo(rb);
        var (x, y) = (a.First().Value, b.First().Value);
        switch (ra)
        {
            case 0: return 0;
            case 1: return x!.GetValue<bool>().CompareTo(y!.GetValue<bool>());
            case 2:
                var (m, n) = (Number(a)!.Value, Number(b)!.Value);
                if (m.Integer && n.Integer) return m.Long.CompareTo(n.Long);
                return double.IsNaN(m.Double) ? (double.IsNaN(n.Double) ? 0 : -1) : double.IsNaN(n.Double) ? 1 : m.Double.CompareTo(n.Double);
            case 3: return Time(x)!.Value.CompareTo(Time(y)!.Value);
            case 4 or 5: return Math.Sign(string.CompareOrdinal(Str(x), Str(y)));
            case 6:
                var (p, q) = (Str(x)!.Split('/'), Str(y)!.Split('/'));
                for (var i = 0; i < Math.Min(p.Length, q.Length); i++)
                    if (Math.Sign(string.CompareOrdinal(p[i], q[i])) is var c and not 0) return c;
                return p.Length.CompareTo(q.Length);
            case 7:
                var lat = DoubleOf(x!["latitude"] ?? 0)!.Value.CompareTo(DoubleOf(y!["latitude"] ?? 0)!.Value);
                return lat != 0 ? lat : DoubleOf(x["longitude"] ?? 0)!.Value.CompareTo(DoubleOf(y["longitude"] ?? 0)!.Value);
            case 8:
                var (u, v) = (Elements(a).ToList(), Elements(b).ToList());
                for (var i = 0; i < Math.Min(u.Count, v.Count); i++)
                    if (Compare(u[i], v[i]) is var c and not 0) return c;
                return u.Count.CompareTo(v.Count);
            default:
                var (f, g) = (Entries(a), Entries(b));
                for (var i = 0; i < Math.Min(f.Count, g.Count); i++)
                {
                    if (Math.Sign(string.CompareOrdinal(f[i].Key, g[i].Key)) is var k and not 0) return k;
                    if (Compare(f[i].Value, g[i].Value) is var c and not 0) return c;
                }
                return f.Count.CompareTo(g.Count);
        }
    }

    /// <summary>An array value's elements; none when it is not an array.</summary>
    static IEnumerable<JsonObject> Elements(JsonObject? v) =>
        ((v?["arrayValue"] as JsonObject)?["values"] as JsonArray ?? []).OfType<JsonObject>();

    static List<KeyValuePair<string, JsonObject>> Entries(JsonObject map) =>
        [.. ((map["mapValue"] as JsonObject)?["fields"] as JsonObject ?? new JsonObject()).Where(e => e.Value is JsonObject)
            .Select(e => KeyValuePair.Create(e.Key, (JsonObject)e.Value!)).OrderBy(e => e.Key, StringComparer.Ordinal)];

    // ── Plumbing ───────────────────────────────────────────────────────────────

    static async Task<IResult> Answer(Func<Task<JsonNode>> work)
    {
        try { return Text(200, await work()); }
        catch (Fail f) { return f.Answer; }
    }

    static JsonObject Body(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return new JsonObject();
        try { if (JsonNode.Parse(text) is JsonObject o) return o; }
        catch (JsonException) { }
        throw Store(400, "INVALID_ARGUMENT", "Invalid JSON payload received.");
    }

    static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    static int? Count(JsonNode? n) => n is JsonObject o ? Count(o["value"]) : Integer(n) is { } l ? (int)Math.Clamp(l, int.MinValue, int.MaxValue) : null;

    /// <summary>JSON with object keys sorted, to tell whether a write changed a document.</summary>
    static string Canon(JsonNode? n) => n switch
    {
        JsonObject o => "{" + string.Join(",", o.OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => JsonSerializer.Serialize(p.Key) + ":" + Canon(p.Value))) + "}",
        JsonArray a => "[" + string.Join(",", a.Select(Canon)) + "]",
        null => "null",
        _ => n.ToJsonString(),
    };

    static IResult Text(int status, JsonNode body) =>
        Results.Text(body.ToJsonString(Json), "application/json", statusCode: status);

    /// <summary>An identity-toolkit error, as Firebase writes it.</summary>
    static Fail Auth(string message) => new(Text(400, new JsonObject
    {
        ["error"] = new JsonObject
        {
            ["code"] = 400, ["message"] = message,
            ["errors"] = new JsonArray(new JsonObject { ["message"] = message, ["domain"] = "global", ["reason"] = "invalid" }),
        },
    }));

    /// <summary>A secure-token error.</summary>
    static Fail Secure(string message) => Store(400, "INVALID_ARGUMENT", message);

    /// <summary>A Google API error, as Firestore writes it.</summary>
    static Fail Store(int code, string status, string message) => new(Text(code, new JsonObject
    {
        ["error"] = new JsonObject { ["code"] = code, ["message"] = message, ["status"] = status },
    }));

    static Fail BadKey()
    {
        const string message = "API key not valid. Please pass a valid API key.";
        return new(Text(400, new JsonObject
        {
            ["error"] = new JsonObject
            {
                ["code"] = 400, ["message"] = message,
                ["errors"] = new JsonArray(new JsonObject { ["message"] = message, ["domain"] = "global", ["reason"] = "badRequest" }),
                ["status"] = "INVALID_ARGUMENT",
            },
        }));
    }
}
