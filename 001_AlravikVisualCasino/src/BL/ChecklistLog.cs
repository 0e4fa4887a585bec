using System.Data.Common;
using System.Windows.Forms;
using Renronia;
using Renronia.Toolkit;
using Renronia.Reports;
using Renronia.Data;
using GalnoBex.Data;

namespace Alravik.VisualCasino.BL
{
}
