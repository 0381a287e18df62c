namespace GalbeVio;

/// <summary>The platform whose client tree the launcher installs.</summary>
public enum TargetPlatform { Windows, Linux, MacArm64, MacX64 }
