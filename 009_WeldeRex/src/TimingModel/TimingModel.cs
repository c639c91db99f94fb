/*
 * Holds the mutable timing records for a session: seed times, flag events and spans, pit windows,
 * segment runs, lap records and per-competitor laps. Pit windows, flag spans and competitor laps
 * each convert to a view object that copies their fields. CompetitorLap decides a lap's validity
 * from its timing and track-limit flags, and adds its own note list and derived values to its
 * view.
 */
using System.Collections.Generic;
using WeldeRex.Contracts.State;
using WeldeRex.Engine;

namespace TimingModel;

internal sealed class SeedTime{public required double Time{get;set;}
public required int Lap{get;set;}public required string Driver{get;init;}
public required long ApplySeq{get;init;}}
internal sealed class FlagEvent{public double Tod{get;init;}public string Type{get;init;}="";}
internal sealed class PitWindow
{
    /// <summary>
    /// Pit timestamps are nullable, so a window can be stored before every loop has been crossed.
    /// </summary>
    public double? Entry{get;set;}public double? Main{get;set;}public double? Exit{get;set;}
    public double? LaneTime{get;set;}
    public int Lap{get;init;}public double Elapsed{get;init;}
    public double? LoopBeforeTod{get;set;}public double? LoopBeforeM{get;set;}
    public double? LoopAfterTod{get;set;}public double? LoopAfterM{get;set;}
    public PitEventView ToView()=>new() {
        Entry=Entry, Main=Main, Exit=Exit, LaneTime=LaneTime, Lap=Lap, Elapsed=Elapsed,
        LoopBeforeTod=LoopBeforeTod, LoopBeforeM=LoopBeforeM, LoopAfterTod=LoopAfterTod, LoopAfterM=LoopAfterM};
}

/// <summary>
/// Complete can still change after construction, while Segs and End are fixed.
/// </summary>
internal sealed class SegmentRun{public required double?[] Segs{get;init;}public required bool Complete{get;set;}
public required double End{get;init;}}
internal sealed class FlagSpan{
/// <summary>
/// End and EndElapsed stay null while the flag period is still open.
/// </summary>
public double Start{get;init;}public double? End{get;set;}
public double StartElapsed{get;init;}public double? EndElapsed{get;set;}
public FlagPeriod ToPeriod()=>new(){Start=Start,End=End,StartElapsed=StartElapsed,EndElapsed=EndElapsed};}
internal readonly record struct LapRecord(double TodEnd,double Dur,int Class,bool Out);
internal sealed class CompetitorLap{
public long ApplySeq{get;init;}
public int Lap{get;init;}public double? Time{get;set;}
public bool TimingInvalid{get;set;}public bool DeletedByTiming{get;set;}public bool HasKerbHop{get;set;}public bool HasShortCut{get;set;}
/// <summary>
/// A shortcut always makes the lap invalid, but a kerb hop does so only while KerbInvalidates is
/// true, which is the default. For example, a kerb hop with KerbInvalidates false and no shortcut
/// gives LimitInvalid false, so Invalid then follows TimingInvalid alone.
/// </summary>
public bool KerbInvalidates{get;set;}=true;public bool LimitInvalid=>HasShortCut||(HasKerbHop&&KerbInvalidates);public bool Invalid=>TimingInvalid||LimitInvalid;
public bool TimeDerived{get;set;}public bool[] SectorDerived{get;}=new bool[3];
public double? S1{get;set;}public double? S2{get;set;}public double? S3{get;set;}
/// <summary>
/// Index 0 gives S1 and 1 gives S2, while any other index gives S3. A missing sector reads as 0.
/// </summary>
public double SectorTime(int s)=>(s==0?S1:s==1?S2:S3).GetValueOrDefault();
public LapView ToView(double?[] micro) {
    LapView l = new() {Lap=Lap,Time=Time,Invalid=Invalid,S1=S1,S2=S2,S3=S3,Micro=micro};
    // MicroComplete is set only when the micro argument is non-null; the stored Micro property is
    // not used here.
    l.MicroComplete=micro!=null&&MicroComplete;
    l.TodStart=TodStart; l.TodEnd=TodEnd; l.Elapsed=Elapsed;
    l.InLap=InLap; l.OutLap=OutLap; l.Pos=Pos; l.PosDelta=PosDelta;
    l.GapLead=GapLead; l.GapLeadLaps=GapLeadLaps; l.GapNext=GapNext;
    l.RaceTime=RaceTime; l.SpeedTrap=SpeedTrap;
    // A speed trap of zero or less becomes a null TrapKmh.
    l.TrapKmh=SpeedTrap>0? SpeedTrap : default(double?); l.Tyre=Tyre;
    l.TyreType=TyreType; l.PitStops=PitStops; l.LapsLastPit=LapsLastPit; l.Info=Info;
    l.ShortCut=ShortCut; l.ShortCuts=ShortCuts;
    l.Sc=Sc; l.Red=Red; l.Pb=Pb; l.Sb=Sb;
    // Copying Notes into an array keeps later notes out of a view that has already been built.
    l.Notes=new ArrayReadOnlyList<LapNote>(Notes.ToArray());
    l.Run=Run; l.PitLaneTime=PitLaneTime; l.GapMissed=GapMissed;
    l.DriverId=DriverId; l.Driver=Driver; l.DriverInferred=false;
    l.Corrections=Corrections; return l; }
public double?[] Micro{get;set;}
public bool MicroComplete{get;set;}
public double TodStart{get;init;}public double TodEnd{get;init;}
public double Elapsed{get;init;}
public bool InLap{get;init;}public bool OutLap{get;init;}
public int Pos{get;init;}
public int PosDelta{get;init;}
public double? GapLead{get;init;}public int? GapLeadLaps{get;init;}public double? GapNext{get;init;}public double RaceTime{get;init;}
public int SpeedTrap{get;init;}
public string Tyre{get;init;}="";public string TyreType{get;init;}="";public int PitStops{get;init;}
public int LapsLastPit{get;init;}
public string Info{get;init;}="";public bool ShortCut{get;init;}
public int ShortCuts{get;init;}
public bool Sc{get;set;}public bool Red{get;set;}public bool Pb{get;set;}public bool Sb{get;set;}
public List<LapNote> Notes{get;}=new();
public int Run{get;set;}public double? PitLaneTime{get;set;}public int GapMissed{get;init;}
/// <summary>
/// A lap with no time counts as 0.
/// </summary>
public double TimeValue=>Time??0;
public string DriverId{get;init;}="";public string Driver{get;init;}="";
public int Corrections{get;set;}
/// <summary>
/// The value -1 marks a caution version that has not been set.
/// </summary>
public int CautionVersion{get;set;}=-1;
public double CautionTime{get;set;}
public bool CautionOverlap{get;set;}
}
