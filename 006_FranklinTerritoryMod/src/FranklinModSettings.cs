/*
 * Holds the static switches that the settings menu flips, along with tuning values read directly
 * by other code.
 */
namespace FranklinTerritoryMod
{
    public static class FranklinModSettings
    {
        /// <summary>
        /// 120 seconds, matching the two minutes the Suppress Police entry describes.
        /// </summary>
        public const int PoliceSuppressionSeconds = 120;

        public static bool ShowTerritoryHud             = false;
        public static bool SuppressPoliceDuringConquest = true;
        public static bool GangTweetsEnabled            = true;
        public static bool AmbientGangMembers           = true;
        public static bool AttackStartsCampaign         = true;
        public static bool ShowEnemyBlips               = true;
        public static bool TurfIncomeEnabled            = true;
        public static bool PresenceStartsCampaign       = true;
        /// <summary>
        /// The settings menu has no entry for this value.
        /// </summary>
        public static float IncomeMultiplier            = 1.0f;
        public static bool HornRecallsCrew              = true;
    }
}
