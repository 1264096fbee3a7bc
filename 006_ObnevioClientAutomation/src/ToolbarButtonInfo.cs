/*
 * Serializable data holders: CustomButtonInfo describes a user-defined button with empty-string
 * defaults, and ToolbarButtonInfo gives a button ID on a toolbar or marks a separator.
 */
namespace Obnevio.ClientAutomation
{
  using System;

  [Serializable]
  public class CustomButtonInfo
  {
    public CustomButtonInfo()
    {
      this.Description = "";
      this.Command = "";
      this.IconPath = "";
    }

    public int Id { get; set; }

    public string Description { get; set; }

    public string Command { get; set; }

    public string IconPath { get; set; }
  }

  [Serializable]
  public class ToolbarButtonInfo
  {
    public int Id { get; set; }

    public bool IsSeparator { get; set; }
  }
}
