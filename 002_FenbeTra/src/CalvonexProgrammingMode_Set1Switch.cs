namespace FenbeTra
{
    /// <summary>
    /// The app's name for the one-switch command ("toggleoneswitch SERIAL N"); all of it is in ToggleOneSwitch.
    /// </summary>
    public class CalvonexProgrammingMode_Set1Switch : CalvonexProgrammingMode_ToggleOneSwitch
    {
    }
}
