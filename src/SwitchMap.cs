using System.Text.Json;

namespace TalleTec;

/// <summary>One interface of a <see cref="SwitchMapResult"/>.</summary>
internal sealed record SwitchPortView(
  int IfIndex,
  string Label,
  string Name,
  string Alias,
  string Status,
  string Speed,
  SwitchPortKind Kind,
  SwitchPortRole Role,
  string Neighbor,
  string NeighborPort,
  string NeighborPlatform,
  IReadOnlyList<SwitchEndpoint> Endpoints);

/// <summary>A switch mapping as far as the walk got.</summary>
internal sealed record SwitchMapResult(
  string Host,
  string Address,
  int Port,
  string Error,
  string Name,
  string Description,
  string Uptime,
  string Note,
  IReadOnlyList<SwitchPortView> Ports,
  DateTimeOffset At);

/// <summary>One line of a certificate check.</summary>
internal sealed record CertCheck(string Kind, string Title, string Detail, CertLevel Level);

/// <summary>A label and value for the certificate page to lay out.</summary>
internal sealed record CertField(string Label, string Value);
