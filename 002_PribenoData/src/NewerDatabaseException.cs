namespace Pribeno.Data;

/// <summary>Die Datendatei stammt aus einer neueren Programmversion (höhere user_version).</summary>
public class NewerDatabaseException(int fileVersion)
    : Exception($"Die Datendatei hat Schema-Version {fileVersion}, dieses Programm kennt höchstens {DatabaseFactory.CurrentSchemaVersion}.");
