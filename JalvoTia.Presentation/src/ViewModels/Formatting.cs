/*
 * Static mapping from core enums to the Portuguese text shown in the interface, plus duration
 * formatting. Values outside the listed cases fall to a default: "Desconectado" for registration,
 * empty text for phase and end reason, and "Não completada" for outcome. The empty end-reason text
 * is what lets CallsViewModel clear its ended-call message.
 */
using JalvoTia.Core.Models;

namespace JalvoTia.Presentation.ViewModels;

/// <summary>Mapeamento dos estados internos para textos mostrados na interface.</summary>
public static class Formatting
{
    public static string Registration(RegistrationStatus s) => s switch
    {
        RegistrationStatus.Connected => "Conectado",
        RegistrationStatus.Registering => "Registrando",
        RegistrationStatus.AuthenticationError => "Erro de autenticação",
        RegistrationStatus.ConnectionError => "Erro de conexão",
        _ => "Desconectado",
    };

    public static string Phase(CallPhase p, CallDirection d) => p switch
    {
        CallPhase.Dialing => "Chamando…",
        CallPhase.Ringing => "Tocando no destino",
        CallPhase.Incoming => "Chamada recebida",
        CallPhase.Connecting => "Conectando áudio…",
        CallPhase.Active => "Em conversa",
        CallPhase.OnHold => "Em espera",
        CallPhase.HeldByRemote => "Em espera pelo outro lado",
        CallPhase.Transitioning => "Aguarde…",
        CallPhase.Ended => "Encerrada",
        CallPhase.Failed => "Falhou",
        _ => "",
    };

    /// <summary>
    /// Answered matches only the two known directions; any other case falls through to "Não
    /// completada".
    /// </summary>
    public static string Outcome(CallOutcome o, CallDirection d) => o switch
    {
        CallOutcome.Answered when d == CallDirection.Outgoing => "Realizada",
        CallOutcome.Answered when d == CallDirection.Incoming => "Recebida",
        CallOutcome.Missed => "Perdida",
        CallOutcome.Rejected => "Recusada",
        CallOutcome.Cancelled => "Cancelada",
        _ => "Não completada",
    };

    /// <summary>
    /// Any reason not listed maps to empty text, which callers treat as nothing to show.
    /// </summary>
    public static string EndReason(CallEndReason r) => r switch
    {
        CallEndReason.Busy => "Ocupado",
        CallEndReason.Declined => "Recusada pelo destino",
        CallEndReason.NotFound => "Número inexistente",
        CallEndReason.NoAnswer => "Não atendida",
        CallEndReason.Unauthorized => "Não autorizada pelo servidor",
        CallEndReason.Unreachable => "Servidor ou destino inalcançável",
        CallEndReason.Error => "Erro na chamada",
        _ => "",
    };

    /// <summary>Duração no formato mm:ss, ou h:mm:ss quando passa de uma hora.</summary>
    public static string Duration(TimeSpan t) =>
        t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"mm\:ss");
}
