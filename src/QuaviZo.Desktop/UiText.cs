namespace QuaviZo.Desktop;

/// <summary>
/// The staff dialogs' texts (English) and the lock screen's texts in each supported screen
/// language, falling back to English.
/// </summary>
internal static class UiText
{
    /// <summary>
    /// Staff texts exist only in English. The numbers in them are plain text, so changing the
    /// rate-limit wait or the unlock length elsewhere means changing them here too.
    /// </summary>
    private static readonly Dictionary<string, string> Staff = new()
    {
        ["AppTitle"] = "QuaviZo",
        ["AutostartFailed"] = "Starting with Windows could not be changed.",
        ["Cancel"] = "Cancel",
        ["Code"] = "Staff code",
        ["CodeRateLimited"] = "Too many wrong codes. Try again in 30 seconds.",
        ["Done"] = "Done",
        ["EnterCode"] = "Enter the pairing code.",
        ["InvalidCode"] = "The code is not valid.",
        ["LanguageInstructions"] = "Choose the language of the lock screen.",
        ["LanguageTitle"] = "Screen language",
        ["Locked"] = "Locked",
        ["MoveNoticeInstructions"] = "Drag the sample notice to where the booking notice should appear.",
        ["MoveNoticeTitle"] = "Move booking notice",
        ["Pair"] = "Pair",
        ["PairingCode"] = "Pairing code",
        ["PairingFailed"] = "Pairing failed. Try again later.",
        ["PairingInstructions"] = "Enter the pairing code from the venue's booking service.",
        ["PairingOffline"] = "The booking service cannot be reached. Check the connection and try again.",
        ["PairingTitle"] = "Pair this screen",
        ["QuitClient"] = "Quit",
        ["ResetPosition"] = "Reset position",
        ["StaffActionsPrompt"] = "Choose an action.",
        ["StaffInstructions"] = "Enter the staff code to continue.",
        ["StaffTitle"] = "Staff",
        ["Unlocked"] = "Unlocked",
        ["Verify"] = "Verify",
        ["UnlockTemporarily"] = "Unlock for 10 minutes",
        ["LockNow"] = "Lock now",
        ["ResumeBookings"] = "Resume bookings",
        ["UpdateClient"] = "Update now",
        ["PairAgain"] = "Pair again",
        ["Language"] = "Screen language",
        ["MoveBookingNotice"] = "Move booking notice",
        ["EnableAutostart"] = "Start with Windows",
        ["DisableAutostart"] = "Don't start with Windows",
        ["SimulateBookingEnding"] = "Simulate booking ending",
    };

    /// <summary>
    /// Keyed by language code and matched case-sensitively: "fi" matches, while "FI" or "fi-FI"
    /// falls back to English. A key missing from one language shows its English text on that
    /// language's screen. WarningWindow appends a space and the booking URL to ExtendBooking, so
    /// those texts end without a trailing space.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Screens = new()
    {
        ["en"] = new()
        {
            ["NotPairedHeading"] = "This screen is not paired",
            ["NotPaired"] = "Staff can pair it with the venue's booking service.",
            ["NotInUseHeading"] = "This screen is not in use",
            ["AskStaff"] = "Please ask the staff for help.",
            ["OfflineHeading"] = "This screen is offline",
            ["BookingEnding"] = "Your booking is ending",
            ["ExtendBooking"] = "Extend it at",
        },
        ["fi"] = new()
        {
            ["NotPairedHeading"] = "Tätä näyttöä ei ole yhdistetty",
            ["NotPaired"] = "Henkilökunta voi yhdistää sen varausjärjestelmään.",
            ["NotInUseHeading"] = "Tämä näyttö ei ole käytössä",
            ["AskStaff"] = "Pyydä apua henkilökunnalta.",
            ["OfflineHeading"] = "Näytöllä ei ole yhteyttä",
            ["BookingEnding"] = "Varauksesi on päättymässä",
            ["ExtendBooking"] = "Jatka varausta osoitteessa",
        },
        ["sv"] = new()
        {
            ["NotPairedHeading"] = "Skärmen är inte parkopplad",
            ["NotPaired"] = "Personalen kan koppla den till bokningssystemet.",
            ["NotInUseHeading"] = "Skärmen används inte",
            ["AskStaff"] = "Be personalen om hjälp.",
            ["OfflineHeading"] = "Skärmen är offline",
            ["BookingEnding"] = "Din bokning tar snart slut",
            ["ExtendBooking"] = "Förläng den på",
        },
        ["et"] = new()
        {
            ["NotPairedHeading"] = "See ekraan pole seotud",
            ["NotPaired"] = "Töötajad saavad selle broneerimissüsteemiga siduda.",
            ["NotInUseHeading"] = "See ekraan pole kasutusel",
            ["AskStaff"] = "Palun küsi abi töötajatelt.",
            ["OfflineHeading"] = "Ekraanil puudub ühendus",
            ["BookingEnding"] = "Sinu broneering hakkab lõppema",
            ["ExtendBooking"] = "Pikenda seda aadressil",
        },
        ["lv"] = new()
        {
            ["NotPairedHeading"] = "Šis ekrāns nav savienots",
            ["NotPaired"] = "Darbinieki to var savienot ar rezervāciju sistēmu.",
            ["NotInUseHeading"] = "Šis ekrāns netiek izmantots",
            ["AskStaff"] = "Lūdzu, vērsieties pie darbiniekiem.",
            ["OfflineHeading"] = "Šis ekrāns ir bezsaistē",
            ["BookingEnding"] = "Jūsu rezervācija drīz beigsies",
            ["ExtendBooking"] = "Pagariniet to šeit:",
        },
        ["lt"] = new()
        {
            ["NotPairedHeading"] = "Šis ekranas nesusietas",
            ["NotPaired"] = "Darbuotojai gali jį susieti su rezervavimo sistema.",
            ["NotInUseHeading"] = "Šis ekranas nenaudojamas",
            ["AskStaff"] = "Paprašykite darbuotojų pagalbos.",
            ["OfflineHeading"] = "Šis ekranas neprisijungęs",
            ["BookingEnding"] = "Jūsų rezervacija baigiasi",
            ["ExtendBooking"] = "Pratęskite ją adresu",
        },
    };

    /// <summary>
    /// An unknown key throws KeyNotFoundException, since staff texts have no fallback.
    /// </summary>
    public static string Get(string key) => Staff[key];

    /// <summary>
    /// Falls back to English when either the language or just the key is missing. A key absent from
    /// "en" as well throws KeyNotFoundException.
    /// </summary>
    public static string Screen(string key, string language) =>
        Screens.TryGetValue(language, out var texts) && texts.TryGetValue(key, out var text) ? text : Screens["en"][key];
}
