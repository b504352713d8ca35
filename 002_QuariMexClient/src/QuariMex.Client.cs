/*
 * Turns the service's JSON status into a ServiceSnapshot, and AppState turns that snapshot plus
 * connection and earnings data into consent outcomes and status, tray, pause and currency strings.
 * SingleInstance uses a named mutex to pick one primary process, and a named auto-reset event lets
 * a later process wake the primary's Listen callback.
 */
using System;
using System.Threading;

namespace QuariMex.Client;

public sealed record ServiceSnapshot(bool ConsentGranted,bool AllowSharing,bool Paused,bool LaunchOnStartup,bool AwaitingAppOpen,bool DesiredSharing,string Transport,bool ShuttingDown,bool HasError)
{
    public ConsentEvidence Consent { get; init; } = new(ConsentEvidenceKind.Missing, null, null);
    public bool Initializing { get; init; }
    public BackendStatus Backend { get; init; } = BackendStatus.Unavailable();
    public LinkIssuance LinkIssuance { get; init; } = LinkIssuance.Unavailable();
    public UpdateOffer Update { get; init; } = UpdateOffer.Unavailable();
    /// <summary>
    /// GetProperty throws if a required key is absent. A null transport becomes "unknown". HasError
    /// is true only when "error" exists and is not JSON null. Initializing is true only when
    /// bootstrap.status is "not_started" or "registering".
    /// </summary>
    public static ServiceSnapshot Parse(System.Text.Json.JsonElement data) => new(data.GetProperty("consentGranted").GetBoolean(),data.GetProperty("allowSharing").GetBoolean(),data.GetProperty("paused").GetBoolean(),data.GetProperty("launchOnStartup").GetBoolean(),data.GetProperty("awaitingAppOpen").GetBoolean(),data.GetProperty("desiredSharing").GetBoolean(),data.GetProperty("transport").GetString()??"unknown",data.GetProperty("shuttingDown").GetBoolean(),data.TryGetProperty("error",out var e)&&e.ValueKind!=System.Text.Json.JsonValueKind.Null){Consent=ConsentEvidence.Parse(data),Backend=BackendStatus.Parse(data),LinkIssuance=QuariMex.Client.LinkIssuance.Parse(data),Update=UpdateOffer.Parse(data),Initializing=data.TryGetProperty("bootstrap",out var b)&&b.GetProperty("status").GetString() is "not_started" or "registering"};
}
public sealed record TodayDisplay(int Minutes,int CapMinutes,decimal EstimatedAmount);
public sealed record AppState(bool Connected=false,ServiceSnapshot? Service=null,bool? Linked=null,TodayDisplay? Today=null,decimal? AvailableBalance=null,string? TierAndRate=null,bool TodayStale=false)
{
    /// <summary>
    /// Checks run in order, and the first failing one decides. For example, a connected, granted
    /// snapshot whose evidence is Accepted but does not confirm this revision yields NotAccepted;
    /// any other non-confirming evidence yields Unconfirmed.
    /// </summary>
    public ConsentOutcome ConsentForRevision(string revision) => !Connected?ConsentOutcome.ServiceUnavailable:Service is null or{Initializing:true}?ConsentOutcome.ServiceInitializing:Service.HasError||Service.ShuttingDown?ConsentOutcome.ConsentUnavailable:!Service.ConsentGranted?ConsentOutcome.NotAccepted:Service.Consent.Confirms(revision)?ConsentOutcome.Accepted:Service.Consent is{Kind:ConsentEvidenceKind.Accepted}?ConsentOutcome.NotAccepted:ConsentOutcome.Unconfirmed;
    /// <summary>
    /// The first matching arm wins, so errors and shutdown outrank consent and pause. The null arm
    /// is reached only when connected without a snapshot. Earnings text is shown only when backend
    /// freshness is "current".
    /// </summary>
    public string Status=>!Connected?"Service unavailable · reconnecting…":Service switch{{HasError:true}=>"Service needs attention",{ShuttingDown:true}=>"Service is shutting down",{ConsentGranted:false}=>"Terms acceptance required",{AllowSharing:false}=>"Sharing off",{Paused:true}=>"Paused by you",{AwaitingAppOpen:true}=>"Sharing is waiting for the app",{Transport:"stopping"}=>"Stopping sharing…",{DesiredSharing:true,Transport:"connected"}=>Service.Backend is{Freshness:"current"}earnings?earnings.EarningText:"Sharing connected · earnings unavailable",{DesiredSharing:true}=>"Connecting…",null=>"Synchronizing service…",_=>"Sharing off"};
    public bool CanControl=>Connected&&Service is{ShuttingDown:false};
    /// <summary>
    /// This order differs from Status, with consent checked before errors. A null Service matches
    /// no property pattern and falls through to "Connecting…".
    /// </summary>
    public string TrayStatus=>!Connected?"Service unavailable":Service switch{{ConsentGranted:false}=>"Terms required",{HasError:true}=>"Service needs attention",{AllowSharing:false}=>"Sharing off",{Paused:true}=>"Paused",{DesiredSharing:true,Transport:"connected"}=>"Sharing connected",_=>"Connecting…"};
    /// <summary>
    /// A stale flag hides the figure even when Today is set.
    /// </summary>
    public string TrayEarnings=>"Today: "+(!Connected?"unavailable":TodayStale?"unavailable (stale)":Today is null?"unavailable":Usd(Today.EstimatedAmount));
    public string PauseLabel=>Service?.Paused==true?"Resume":"Pause";
    /// <summary>
    /// The format keeps two to six decimals in invariant culture, so 1.5 gives "$1.50".
    /// </summary>
    public static string Usd(decimal? amount)=>amount is decimal value?value.ToString("'$'0.00####",System.Globalization.CultureInfo.InvariantCulture):"Unavailable";
}
public sealed class SingleInstance:IDisposable
{
    readonly Mutex mutex;readonly EventWaitHandle activation;System.Threading.RegisteredWaitHandle? registration;public bool IsPrimary{get;}
    /// <summary>
    /// WaitOne(0) does not block. An abandoned mutex still counts as acquired. A secondary process
    /// sets the activation event once to wake the primary.
    /// </summary>
    public SingleInstance(string testName=null,bool signalSecondary=true){var name=testName??"Global\\QuariMex.UI";mutex=new(false,name);try{IsPrimary=mutex.WaitOne(0);}catch(AbandonedMutexException){IsPrimary=true;}activation=new(false,EventResetMode.AutoReset,name+".Activate");if(!IsPrimary&&signalSecondary)activation.Set();}
    /// <summary>
    /// The wait re-arms after each signal and has no timeout, so activate runs once per Set.
    /// </summary>
    public void Listen(Action activate)=>registration=ThreadPool.RegisterWaitForSingleObject(activation,(_,timedOut)=>{if(!timedOut)activate();},null,Timeout.Infinite,false);
    /// <summary>
    /// Only the primary owns the mutex, so only it releases it.
    /// </summary>
    public void Dispose(){registration?.Unregister(null);activation.Dispose();if(IsPrimary)mutex.ReleaseMutex();mutex.Dispose();}
}
