// Stand-in for the Patternfly component library: table header and body cells.
using Outrage.Patternfly.Components.Utilities;

namespace Outrage.Patternfly.Components.Table;

public class TableColumn : PatternflyBlock { protected override string Tag => "th"; protected override string Css => "pf-v5-c-table__th"; }

public class TableCell : PatternflyBlock { protected override string Tag => "td"; protected override string Css => "pf-v5-c-table__td"; }

public class TableCellAction : PatternflyBlock { protected override string Tag => "td"; protected override string Css => "pf-v5-c-table__td pf-v5-c-table__action"; }
