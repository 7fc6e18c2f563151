/*
 * Record holding found, removed and failed counts from a cleanup, plus a message.
 */
namespace TorroVio.Services;

public sealed record TunDeviceCleanupResult(int Found, int Removed, int Failed, string Message);
