using System;

namespace PrinoTix {

/// <summary>
/// The dark menu, as MainWindow opens it.
/// </summary>
public sealed partial class WelvitiaTrayMenu {
  public WelvitiaTrayMenu(string name,Action open,Action exit):this(name,open,exit,false) { }
}
}
