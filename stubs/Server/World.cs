// Stand-in of the game's server: the world it keeps in memory and the plain rules that make its
// answers follow from what the players did. It is not the game's server.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

public sealed class World
{
    public sealed class Player
    {
        public int Id;
        public string Pin, Token = "";
        public long Balance = 100;
        public string Name => "игрок " + Id;
        // The home cell; the zone's cells run from 0 to 2000 on each axis.
        public int HomeX => 1000 + 100 * (Id % 10);
        public int HomeY => 1000;
    }

    public record Rule(string when, string then, int priority);
    public record Character(double timidity, double curiosity, double aggression, double sociability);

    public sealed class Creature
    {
        public int Id, Owner, Parent, Generation = 1;
        public string Name, Author, Kind;
        public double S, Metabolism;
        public List<Rule> Rules;
        public Character Character;
        public readonly List<int> Children = new List<int>();
    }

    public sealed class Agent { public int Id, Creature, Age; public double Energy = 10, X, Y; }

    public sealed class Lot
    {
        public int Id, Seller, Creature, EndsDay, TopBidder;
        public long Start, Buyout, Top;
        public string Status = "open";
    }

    public sealed record Deal(int Id, string Status, int Seller, int Buyer, string Name, long Price);
    public sealed record Event(int Day, int Player, string Kind, string Text);

    public int Day;
    double _grass = 1000, _roots = 300;
    int _nextAgent = 1;
    readonly Random _random = new Random();
    readonly Dictionary<int, Player> _players = new Dictionary<int, Player>();
    public readonly Dictionary<int, Creature> Creatures = new Dictionary<int, Creature>();
    readonly List<Agent> _agents = new List<Agent>();
    readonly List<Lot> _lots = new List<Lot>();
    public readonly List<Deal> Deals = new List<Deal>();
    public readonly List<Event> Events = new List<Event>();

    /// Every request and every day runs under one lock.
    public T Run<T>(Func<T> f) { lock (this) return f(); }
    public void Run(Action a) { lock (this) a(); }

    public static IResult Refuse(int code, string error) => Results.Json(new { ok = false, error }, statusCode: code);

    public Player P(int id)
    {
        if (!_players.TryGetValue(id, out var p)) _players[id] = p = new Player { Id = id };
        return p;
    }

    /// A player's balance less the bids it holds.
    public long Free(Player p) => p.Balance - _lots.Where(l => l.Status == "open" && l.TopBidder == p.Id).Sum(l => l.Top);

    public int Alive(Creature c) => _agents.Count(a => a.Creature == c.Id);

    /// Null when the X-Token header is this player's token, else the refusal.
    public IResult Signed(HttpRequest req, int player)
    {
        var p = P(player);
        return p.Token.Length > 0 && req.Headers["X-Token"] == p.Token ? null : Refuse(401, "нужен вход");
    }

    public IResult Login(int player, string pin)
    {
        var p = P(player);
        if (string.IsNullOrEmpty(pin)) return Refuse(400, "нужен PIN");
        p.Pin ??= pin;
        if (p.Pin != pin) return Refuse(403, "неверный PIN");
        p.Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        return Results.Json(new { ok = true, token = p.Token });
    }

    public IResult Create(int player, JsonElement genome)
    {
        var p = P(player);
        if (genome.ValueKind != JsonValueKind.Object || !genome.TryGetProperty("blocks", out var blocks) || blocks.ValueKind != JsonValueKind.Array)
            return Refuse(400, "в геноме нет блоков");
        int cost = blocks.GetArrayLength();
        if (cost > Free(p)) return Refuse(402, "не хватает эссенции");
        int total = 0, slots = 0;
        string kind = "universal";
        foreach (var b in blocks.EnumerateArray())
        {
            string id = Str(b, "id");
            total += Num(b, "count", 1);
            if (id == "brain") slots = 2 * Num(b, "level", 1);
            else if (id == "stomach_herb") kind = "herbivore";
            else if (id == "stomach_carn") kind = "carnivore";
            else if (id == "stomach_spec") kind = "specialist";
        }
        var rules = new List<Rule>();
        if (genome.TryGetProperty("rules", out var rs) && rs.ValueKind == JsonValueKind.Array)
            foreach (var r in rs.EnumerateArray().Take(slots))
                rules.Add(new Rule(Str(r, "when"), Str(r, "then"), Num(r, "priority", 0)));
        genome.TryGetProperty("character", out var ch);
        var c = new Creature
        {
            Id = Creatures.Count + 1, Owner = player, Author = p.Name, Kind = kind, Rules = rules,
            Name = Str(genome, "name") ?? "существо",
            S = total / 2.0,
            Metabolism = Math.Max(0.1, Math.Round(total / 6.0, 1)),
            Character = new Character(Share(ch, "трусость"), Share(ch, "любопытство"), Share(ch, "агрессия"), Share(ch, "социальность")),
        };
        Creatures[c.Id] = c;
        p.Balance -= cost;
        return Results.Json(new { ok = true, id = c.Id, s = c.S, rules = rules.Count, slots });
    }

    static string Str(JsonElement e, string key) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    static int Num(JsonElement e, string key, int fallback) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v) && v.TryGetInt32(out var n) ? n : fallback;

    static double Share(JsonElement e, string key) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v) && v.TryGetDouble(out var d) ? d : 0;

    public IResult Release(int player, int id, int count)
    {
        var p = P(player);
        if (!Creatures.TryGetValue(id, out var c) || c.Owner != player) return Refuse(404, "нет такого своего творения");
        if (count < 1) return Refuse(400, "сколько выпустить?");
        if (count > Free(p)) return Refuse(402, "не хватает эссенции");
        p.Balance -= count;
        for (int i = 0; i < count; i++)
            _agents.Add(new Agent { Id = _nextAgent++, Creature = id, X = p.HomeX + _random.Next(-30, 31), Y = p.HomeY + _random.Next(-30, 31) });
        Events.Add(new Event(Day, player, "born", $"выпущено {count} «{c.Name}» #{id}"));
        return Results.Json(new { ok = true, spawned = count });
    }

    public object Species(Creature c) => new
    {
        index = c.Id, creature = c.Id, name = c.Name, author = c.Author, s = c.S, metabolism = c.Metabolism,
        kind = c.Kind, niche = Niche(c.Kind), alive = Alive(c), rules = c.Rules, character = c.Character,
    };

    static string Niche(string kind) => kind switch
    {
        "herbivore" => "трава", "carnivore" => "добыча", "specialist" => "корни", _ => "всё подряд",
    };

    IEnumerable<object> Ancestors(Creature c)
    {
        for (var a = c; a.Parent > 0 && Creatures.TryGetValue(a.Parent, out a);)
            yield return new { id = a.Id, name = a.Name, author = a.Author, generation = a.Generation };
    }

    public IResult Lineage(int id)
    {
        if (!Creatures.TryGetValue(id, out var c)) return Refuse(404, $"творение #{id} не найдено");
        return Results.Json(new
        {
            ok = true, generation = c.Generation, parent = c.Parent, childrenCount = c.Children.Count,
            ancestors = Ancestors(c).ToList(),
        });
    }

    public IResult Tree(int id, int depth)
    {
        if (!Creatures.TryGetValue(id, out var c)) return Refuse(404, $"творение #{id} не найдено");
        return Results.Json(new { ok = true, root = Node(c, depth), ancestors = Ancestors(c).ToList() });
    }

    /// A creature and its descendants down to depth levels below it.
    object Node(Creature c, int depth) => new
    {
        id = c.Id, name = c.Name, author = c.Author, generation = c.Generation, s = c.S, alive = Alive(c),
        childrenCount = c.Children.Count,
        truncated = depth <= 0 && c.Children.Count > 0,
        children = depth > 0 ? c.Children.Select(k => Node(Creatures[k], depth - 1)).ToList() : new List<object>(),
    };

    public object Lots(int limit) => new
    {
        day = Day,
        lots = _lots.OrderBy(l => l.Status == "open" ? 0 : 1).ThenByDescending(l => l.Id).Take(limit).Select(l => new
        {
            id = l.Id, name = Creatures[l.Creature].Name, generation = Creatures[l.Creature].Generation,
            sellerName = P(l.Seller).Name, start = l.Start, buyout = l.Buyout, topBid = l.Top, minNext = MinNext(l),
            daysLeft = Math.Max(0, l.EndsDay - Day), status = l.Status,
        }).ToList(),
    };

    static long MinNext(Lot l) => l.Top > 0 ? l.Top + 1 : l.Start;

    public IResult List(int player, int creature, long price, int days, long buyout)
    {
        if (!Creatures.TryGetValue(creature, out var c) || c.Owner != player) return Refuse(404, "нет такого своего творения");
        if (price < 1) return Refuse(400, "цена меньше 1");
        var lot = new Lot { Id = _lots.Count + 1, Seller = player, Creature = creature, Start = price, Buyout = Math.Max(0, buyout), EndsDay = Day + Math.Max(1, days) };
        _lots.Add(lot);
        return Results.Json(new { ok = true, id = lot.Id, endsDay = lot.EndsDay });
    }

    IResult OpenLot(int player, int id, out Lot lot)
    {
        lot = _lots.FirstOrDefault(l => l.Id == id);
        if (lot == null) return Refuse(404, $"лота #{id} нет");
        if (lot.Status != "open") return Refuse(409, "торги закрыты");
        return lot.Seller == player ? Refuse(403, "это твой лот") : null;
    }

    public IResult Bid(int player, int lotId, long amount)
    {
        var p = P(player);
        var refusal = OpenLot(player, lotId, out var lot);
        if (refusal != null) return refusal;
        if (amount < MinNext(lot)) return Refuse(400, $"ставка меньше {MinNext(lot)}");
        if (amount > Free(p)) return Refuse(402, "не хватает эссенции");
        lot.Top = amount;
        lot.TopBidder = player;
        return Results.Json(new { ok = true, balance = Free(p) });
    }

    public IResult Buy(int player, int lotId)
    {
        var p = P(player);
        var refusal = OpenLot(player, lotId, out var lot);
        if (refusal != null) return refusal;
        if (lot.Buyout <= 0) return Refuse(400, "у лота нет выкупа");
        if (lot.Buyout > Free(p) + (lot.TopBidder == player ? lot.Top : 0)) return Refuse(402, "не хватает эссенции");
        return Results.Json(new { ok = true, creature = Sell(lot, player, lot.Buyout) });
    }

    /// Pays the seller and gives the buyer the sold creature's child; returns the child's id.
    int Sell(Lot lot, int buyer, long price)
    {
        var parent = Creatures[lot.Creature];
        lot.Status = "sold";
        P(buyer).Balance -= price;
        P(lot.Seller).Balance += price;
        var child = new Creature
        {
            Id = Creatures.Count + 1, Owner = buyer, Author = P(buyer).Name, Parent = parent.Id, Generation = parent.Generation + 1,
            Name = parent.Name, Kind = parent.Kind, S = parent.S, Metabolism = parent.Metabolism,
            Rules = parent.Rules, Character = parent.Character,
        };
        Creatures[child.Id] = child;
        parent.Children.Add(child.Id);
        Deals.Add(new Deal(lot.Id, "sold", lot.Seller, buyer, parent.Name, price));
        Events.Add(new Event(Day, lot.Seller, "grow", $"продан «{parent.Name}» за {price} э"));
        return child.Id;
    }

    public object Summary(int player)
    {
        var p = P(player);
        var own = _agents.Where(a => Creatures[a.Creature].Owner == player).ToList();
        return new
        {
            balance = Free(p), incomePerDay = own.Count, biomass = (int)Math.Round(own.Sum(a => Creatures[a.Creature].S)),
            biomassLimit = 150, name = p.Name,
        };
    }

    public object ZoneSummary()
    {
        int dayOfYear = Day % 40 + 1;
        string[] seasons = { "весна", "лето", "осень", "зима" };
        return new { agents = _agents.Count, grass = Math.Round(_grass), roots = Math.Round(_roots), season = seasons[(dayOfYear - 1) / 10], dayOfYear };
    }

    public object Digest(int player, int days)
    {
        var recent = Events.Where(e => e.Player == player && e.Day > Day - days).ToList();
        var own = Creatures.Values.Where(c => c.Owner == player).ToList();
        int alive = own.Sum(Alive);
        return new
        {
            born = recent.Count(e => e.Kind == "born"), grow = recent.Count(e => e.Kind == "grow"),
            loss = recent.Count(e => e.Kind == "loss"), extinct = recent.Count(e => e.Kind == "extinct"),
            alive, summary = $"линий {own.Count(c => Alive(c) > 0)}, живых {alive}",
            creatures = own.Select(c => new { id = c.Id, name = c.Name, alive = Alive(c), income = (double)Alive(c) }).ToList(),
        };
    }

    public object Zone(int player)
    {
        var p = P(player);
        return new
        {
            player = new { x = p.HomeX, y = p.HomeY },
            agents = _agents.Select(a => new { id = a.Id, species = a.Creature, energy = Math.Round(a.Energy, 1), age = a.Age, x = a.X, y = a.Y }).ToList(),
        };
    }

    /// A day: agents age and spend their metabolism, the spent die, the living earn their owners
    /// one essence each, grass and roots regrow less what is eaten, and lots whose day came close.
    public void NextDay()
    {
        Day++;
        foreach (var a in _agents)
        {
            a.Age += 10;
            a.Energy -= Creatures[a.Creature].Metabolism;
        }
        foreach (var group in _agents.Where(a => a.Energy <= 0).GroupBy(a => a.Creature).ToList())
        {
            var c = Creatures[group.Key];
            _agents.RemoveAll(a => a.Creature == c.Id && a.Energy <= 0);
            Events.Add(new Event(Day, c.Owner, "loss", $"погибло {group.Count()} «{c.Name}» #{c.Id}"));
            if (Alive(c) == 0) Events.Add(new Event(Day, c.Owner, "extinct", $"линия «{c.Name}» #{c.Id} вымерла"));
        }
        foreach (var a in _agents) P(Creatures[a.Creature].Owner).Balance++;
        _grass = Math.Clamp(_grass + 40 - _agents.Count(a => Creatures[a.Creature].Kind is "herbivore" or "universal"), 0, 1000);
        _roots = Math.Clamp(_roots + 15 - _agents.Count(a => Creatures[a.Creature].Kind == "specialist"), 0, 300);
        foreach (var lot in _lots.Where(l => l.Status == "open" && l.EndsDay <= Day).ToList())
        {
            if (lot.Top > 0) { Sell(lot, lot.TopBidder, lot.Top); continue; }
            lot.Status = "closed";
            Deals.Add(new Deal(lot.Id, "closed", lot.Seller, 0, Creatures[lot.Creature].Name, 0));
        }
    }
}
