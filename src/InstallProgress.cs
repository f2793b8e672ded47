/*
 * Pairs a percentage with a message as one installer progress report.
 */
namespace pl.elmetix.MyDeskViewerOffline;

public readonly record struct InstallProgress(int Percent, string Message);
