using System.Runtime.InteropServices;
using Microsoft.Vbe.Interop.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace BeltaNia
{
    /// <summary>
    /// The COM interface through which the templates' VBA forms call GarteniaFormulas.
    /// </summary>
    [
        ComVisible(true),
        Guid("3B6F0A52-7C1D-4E8B-9A41-2F5D6C8E9B10"),
        InterfaceType(ComInterfaceType.InterfaceIsDual)
    ]
    public interface _GarteniaFormulas
    {
        void GarteniaAddin_updateCalculation(Excel.Workbook anExcelWorkBook, UserForm aUserForm, bool onlyUpdate);
        void GarteniaAddin_loadDataFromSheet(Excel.Workbook anExcelWorkBook, UserForm aUserForm);
        bool GarteniaAddin_writeDataToSheet(Excel.Workbook anExcelWorkBook, UserForm aUserForm);
        string GarteniaAddin_getXMLValue(string Filename, string Node);
        string GarteniaAddin_getXMLList(string Filename, string Node);
    }
}
