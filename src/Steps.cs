namespace App;

/// <summary>The pages of the window; SetStep builds one of them.</summary>
public enum Step { Welcome, Choose, Onboard, Connect, Licence, ChooseMap, Installing, Register, Done, Library, Routes, Activities, Beacon, Pois, Planner, MyWatch }

/// <summary>The flow the current step belongs to; GetFlowSteps gives its progress labels.</summary>
public enum Flow { None, Install, Activate, Manage, Logs, MyWatch }

/// <summary>The two halves of the section switch in the top bar.</summary>
public enum Section { Acquire, Tactical }
