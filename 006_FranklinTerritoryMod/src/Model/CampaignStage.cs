namespace FranklinTerritoryMod.Model
{
    // None = not in a campaign right now
    public enum CampaignStage { None, Day1Pressure, Day2Escalation, Day3FinalPush, Captured }
}
