/*
 * Declares a toolbox control that inherits all of its behaviour from LocationComboBoxEx.
 */
using System.ComponentModel;

namespace xWidgets
{
    [ToolboxItem(true)]
    [System.ComponentModel.Description("Physician ComboBoxEx")]
    public class PhysicianComboBoxEx : LocationComboBoxEx
    {
    }
}
