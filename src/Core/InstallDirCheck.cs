namespace ObvaVia.Core;

/// <summary>Why a chosen game folder is refused, or Ok.</summary>
internal enum InstallDirCheck
{
    Ok,
    ProgramFiles,
    LowSpace,
}
