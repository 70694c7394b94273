/*
 * Join row linking one project to one asset by their ids.
 */
namespace MaterialManager.Models;

/// <summary>プロジェクトが素材を使用していることを表す中間テーブル。</summary>
public class AssetUsage
{
    public Guid ProjectId { get; set; }
    public Guid AssetId { get; set; }
}
