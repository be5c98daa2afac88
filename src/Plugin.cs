namespace SynoRio;

/// <summary>Imported with <c>using static</c> by RoleGameplayRelay.MagnetDeliveryAndCompress.cs; it has no members.</summary>
internal static class Plugin
{
}
