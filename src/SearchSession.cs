/*
 * Shared enums tagging found files by origin, integrity and search stage.
 */
namespace Undelete4Free;

public enum RecoverySource { RecentMetadata, UnformatMetadata, DeepScan }
public enum IntegrityState { Unknown, Verified, Good, Uncertain, Damaged }
public enum SearchPhase { Recent, Unformat, Deep, Completed }
