namespace FenbeTra.ConfigManager
{
}
