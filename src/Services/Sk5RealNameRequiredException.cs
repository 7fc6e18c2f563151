namespace TorroVio.Services;

public class Sk5RealNameRequiredException(string message) : Exception(message);
