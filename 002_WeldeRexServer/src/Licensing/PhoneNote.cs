/*
 * What a phone is shown when the laptop's licence is not active, once as a plain sentence and once
 * as a whole HTML page.
 */
namespace WeldeRex.Server.Licensing;

public static class PhoneNote
{
    /// <summary>
    /// Matches the sentence in the HTML page body word for word.
    /// </summary>
    public const string Words = "This laptop's WeldeRex licence is not active.";
    /// <summary>
    /// A complete page with inline styles and no external files, centring the sentence in a dark
    /// card with a smaller line saying timing returns once the licence is open on the laptop; lines
    /// end in CRLF.
    /// </summary>
    public const string Html = "<!doctype html>\r\n<html lang=\"en\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\r\n<title>WeldeRex</title>\r\n<style>\r\n  body { margin: 0; min-height: 100vh; display: grid; place-items: center; background: #11141C; color: #FFFFFF;\r\n         font: 16px/1.5 \"Inter\", \"Segoe UI\", system-ui, sans-serif; }\r\n  p { width: min(420px, calc(100% - 32px)); padding: 20px; background: #171B26; border: 1px solid #2A3040; border-radius: 8px; }\r\n  small { display: block; margin-top: 8px; color: #B0B0B0; }\r\n</style></head>\r\n<body><p>This laptop's WeldeRex licence is not active.<small>Timing shows here again once it is open on the laptop.</small></p></body></html>";
}
