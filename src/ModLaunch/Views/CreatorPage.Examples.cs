namespace ModLaunch.Views;

public partial class CreatorPage
{
    /// <summary>The arena-waves mod for Unity: gold for each wave, with a bonus for a streak.</summary>
    public static string ArenaExample() => """
        mod "Arena Waves"
        version 1.0.0
        engine unity

        # Сколько золота за одну волну
        let reward = 50
        let bonus_rate = 0.25

        # Награда за волну n: базовая плюс бонус за серию побед
        fn award(n, streak) {
            let total = reward * n
            if streak > 2 {
                total += round(total * bonus_rate)
            }
            return clamp(total, 0, 1000)
        }

        hook start {
            say "Arena: +{reward} gold per wave"
            log round(bonus_rate * 100)
        }

        hook tick {
            let gained = award(wave, streak)
            gold += gained
            if gold > 500 {
                say "Rich! {gold} gold"
            }
            log "wave {wave}: +{gained}"
        }

        """;
}
