/*
 * Declares the six screens the client app can show, from connecting to settings.
 */
namespace QuariMex.Client;

public enum AppScreen { Connecting, Terms, Introduction, Linking, Main, Settings }
