using System.Collections.Generic;

namespace JaldaTec.Fab;

/// <summary>재질 한 행 — 밀도·강도·탄성계수·굽힘 계수·kg당 단가</summary>
public sealed class FabMaterial
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string NameEn { get; set; } = "";
    public string NameJa { get; set; } = "";
    /// <summary>
    /// The default describes mild steel: 7.85 g/cm³, used for mass and therefore for cost per kg.
    /// </summary>
    public double DensityGcm3 { get; set; } = 7.85;
    public double TensileMpa { get; set; } = 400;
    public double YieldMpa { get; set; } = 250;
    public double ModulusGpa { get; set; } = 205;
    public double AirBendRadiusFactor { get; set; } = 0.156;
    public double KFactor { get; set; } = 0.42;
    public double PricePerKg { get; set; }
    /// <summary>절단 속도 표의 재질 그룹 (기본 "Steel")</summary>
    public string CutGroup { get; set; } = "Steel";
}

/// <summary>
/// 절단기 한 대 — 급속 이송 속도, 코너당 시간, 시간당 비용과 두께·그룹별 절단 속도 표.
/// </summary>
public sealed class CutMachineRow
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public double RapidMmPerMin { get; set; } = 60000;
    public double CornerSeconds { get; set; } = 0.1;
    public double HourlyRate { get; set; }
    public List<CutSpeedRow> Speeds { get; set; } = new();
}

public sealed class CutSpeedRow
{
    /// <summary>
    /// Speeds are listed per thickness and per material group. A machine holds one row for each
    /// pair it can cut.
    /// </summary>
    public double ThicknessMm { get; set; }
    public string Group { get; set; } = "Steel";
    public double SpeedMmPerMin { get; set; }
    public double PierceSeconds { get; set; }
    public double GasCostPerMin { get; set; }
}
