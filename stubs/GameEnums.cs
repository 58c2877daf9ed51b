// Stand-in for the host: the game's enums the plug-in names (not the game's own).
namespace GlobalEnums
{
    public enum ActorStates { idle, running, airborne, grounded, wall_sliding, hard_landing, dash_landing, no_input, previous }
    public enum CollisionSide { top, left, right, bottom, other }
    public enum CancelAction { DoNothing, GoToMainMenu, EmitEvent }
    public enum GameState { INACTIVE, MAIN_MENU, LOADING, ENTERING_LEVEL, PLAYING, PAUSED, EXITING_LEVEL, CUTSCENE }
    public enum GatePosition { top, right, left, bottom, door, unknown }
    public enum HazardType { NON_HAZARD, SPIKES, ACID, LAVA, PIT, ENEMY }
    public enum HeroLockStates { None = 0, ControlLocked = 1, GravityLocked = 2, All = 3 }
    public enum MainMenuState { LOGO, MAIN_MENU, OPTIONS_MENU, EXTRAS_MENU, SAVE_PROFILES }
    public enum PermadeathModes { Off, On, Dead }
    public enum SupportedLanguages { EN = 44, DE = 37, FR = 45, ES = 40, IT = 50, JA = 52, KO = 55, PT = 65, RU = 67, ZH = 82 }
}

namespace TeamCherry.Localization
{
    /// <summary>The language the player picked; a host may change it.</summary>
    public static class Language
    {
        public static GlobalEnums.SupportedLanguages Current = GlobalEnums.SupportedLanguages.EN;
        public static GlobalEnums.SupportedLanguages CurrentLanguage() => Current;
    }

    public struct LocalisedString
    {
        public string Text;
        public LocalisedString(string text) { Text = text; }
        public static implicit operator string(LocalisedString s) => s.Text ?? "";
        public override string ToString() => Text ?? "";
    }
}
