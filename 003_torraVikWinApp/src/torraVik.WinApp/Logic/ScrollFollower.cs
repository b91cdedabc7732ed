namespace torraVik.WinApp.Logic;

/// <summary>
/// Regel-Fn: „Folgt unten bis User hochscrollt". Pure Zustandsmaschine (testbar) — entscheidet aus
/// den View-Events (Scroll-Stop, neuer Eintrag, JUMP-Klick), ob die View hinterherscrollen soll. Die
/// WinUI-/Shell-Kopplung (Scrollen, JUMP-Button sichtbar + per Klick hinterher) trägt die View.
/// </summary>
public sealed class ScrollFollower
{
    /// <summary>
    /// Abstand zum unteren Rand, bis zu dem die Ansicht noch als „unten" gilt ("Folgt unten bis User
    /// hochscrollt"). 48 dip Toleranz für Rundungen.
    /// </summary>
    public const double BottomToleranceDip = 48.0;

    /// <summary>Ob der Folge-Mechanismus aktiv ist (User ist noch unten) — dann wird bei neuen Einträgen hinterhergescrollt.</summary>
    public bool Following { get; private set; } = true;

    /// <summary>Ob der JUMP-Button sichtbar ist — genau solange der User hochgescrollt ist.</summary>
    public bool ShowJumpButton => !Following;

    /// <summary>Scroll-Zustand ändert sich (Offset-Distanz zur Page-Bottom in dip).</summary>
    public void OnScrolled(double distanceFromBottomDip)
    {
        // Re-evaluated on every scroll event. At 48 dip following continues, at 48.1 it stops.
        // Scrolling back within tolerance resumes following without a JUMP click. Negative
        // distances count as bottom.
        Following = distanceFromBottomDip <= BottomToleranceDip;
    }

    /// <summary>Neuer Item wird hinzugefügt — scrollt nur wenn User am Ende will.</summary>
    public bool OnItemAdded() => Following;

    /// <summary>JUMP wird geklickt — wieder auf Folge-Mechanismus zurück.</summary>
    public void OnJumpRequested() => Following = true;
}
