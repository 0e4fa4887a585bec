using System.Data.Common;
using System.Windows.Forms;
using Renronia;
using static Renronia.Toolkit;
using Renronia.Data;
using GalnoBex.Data;

namespace Alravik.VisualCasino.BL
{
}
