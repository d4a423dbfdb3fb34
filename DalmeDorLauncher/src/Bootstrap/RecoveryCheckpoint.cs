/*
 * Names five recovery checkpoints, in the order they are declared.
 */
namespace DalmeDor.Launcher.Bootstrap;

internal enum RecoveryCheckpoint { FileCopied, StageVerified, BeforeBackupRename, SourceBackedUp, CopyPromoted }
