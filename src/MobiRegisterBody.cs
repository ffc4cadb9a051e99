/*
 * Immutable value-equal record holding a phone, password and contact name.
 */
namespace Ixroto.Mobi.Android;

public sealed record MobiRegisterBody(string Phone, string Password, string ContactName);
