/*
 * Collects timestamps from power history events and renders the latest start, the latest shutdown
 * request or confirmation, and the latest unexpected-shutdown marker as one JSON object; Observe
 * feeds the shared fields, and ToJson reads them.
 */
using System;
using System.Text;

namespace VelmeLia {
public sealed class PowerHistoryEvidence {
    private DateTime started=DateTime.MinValue,completed=DateTime.MinValue,requested=DateTime.MinValue,cancelled=DateTime.MinValue,unexpected=DateTime.MinValue;
    private string completedUser="",requestedUser="";
    /// <summary>
    /// Keeps the latest cancel time and drops any pending request not newer than it.
    /// </summary>
    public void Cancel(DateTime at){ if(at>cancelled)cancelled=at; if(requested<=cancelled){requested=DateTime.MinValue; requestedUser="";} }
    public void Observe(PowerHistoryEvent item){
      if(item.Kind==27&&item.At>started)started=item.At;
      else if(item.Kind==41&&item.At>unexpected)unexpected=item.At;
      else if(item.Kind==1073||item.Kind==1075)Cancel(item.At);
      else if(item.Kind==1074&&item.At>cancelled&&item.At>=requested){requested=item.At;requestedUser=item.User;}
      else if((item.Kind==13||item.Kind==42)&&requested>cancelled&&requested>completed&&item.At>=requested&&(item.At-requested).TotalMinutes<=10){completed=requested;completedUser=requestedUser;}
    }
    /// <summary>
    /// MinValue means never seen and becomes an empty string.
    /// </summary>
    private static string Iso(DateTime value){return value==DateTime.MinValue?"":value.ToUniversalTime().ToString("o");}
    private static string Quote(string value){var b=new StringBuilder("\"");foreach(char c in value){if(c=='\\'||c=='"')b.Append('\\').Append(c);else if(c<32)b.Append("\\u").Append(((int)c).ToString("x4"));else b.Append(c);}return b.Append('"').ToString();}
    /// <summary>
    /// Reports whichever of request and completion is newer; confirmed needs that to be the
    /// completion, followed by a later start.
    /// </summary>
    public string ToJson(){DateTime shut=requested>completed?requested:completed;string user=requested>completed?requestedUser:completedUser;return
      "{\"lastStartAt\":"+Quote(Iso(started))+",\"shutdownAt\":"+Quote(Iso(shut))+",\"shutdownUser\":"+Quote(user)+
      ",\"shutdownConfirmed\":"+(shut==completed&&completed>DateTime.MinValue&&started>completed?"true":"false")+
      ",\"unexpectedShutdownBootAt\":"+Quote(Iso(unexpected))+"}";}
  }
}
