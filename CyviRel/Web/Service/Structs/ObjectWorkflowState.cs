/*
 * Serializable snapshot of an object version's workflow and state. The constructor wraps both API
 * property values and, for each value that is not NULL, fills in its lookup ID, unlocalized name
 * and hidden flag. ExtendedObjectWorkflowState adds an Authentication value to the same fields.
 */
using System;
using CyviRelAPI;
using CyviRel.Web.Service.Structs.Input;

namespace CyviRel.Web.Service.Structs
{
  [Serializable]
  public class ObjectWorkflowState
  {
    public PropertyValue State;
    public int? StateID;
    /// <summary>
    /// Starts false and becomes true only when the state value is not NULL. When it stays false,
    /// StateID, StateName and StateHidden stay null.
    /// </summary>
    public bool? HasState = false;
    public bool? StateHidden;
    public string StateName;
    public PropertyValue Workflow;
    public int? WorkflowID;
    public bool? HasWorkflow = false;
    public bool? WorkflowHidden;
    public string WorkflowName;
    public string VersionComment;

    public ObjectWorkflowState(ObjectVersionWorkflowState state)
    {
      this.Workflow = new PropertyValue(state.Workflow);
      this.State = new PropertyValue(state.State);

      if (!state.State.Value.IsNULL())
      {
        this.HasState = true;
        this.StateID = state.State.Value.GetLookupID();
        this.StateName = state.State.GetValueAsUnlocalizedText();
        this.StateHidden = state.State.Value.GetValueAsLookup().Hidden;
      }

      if (!state.Workflow.Value.IsNULL())
      {
        this.HasWorkflow = true;
        this.WorkflowID = state.Workflow.Value.GetLookupID();
        this.WorkflowName = state.Workflow.GetValueAsUnlocalizedText();
        this.WorkflowHidden = state.Workflow.Value.GetValueAsLookup().Hidden;
      }

      // Read whether or not a workflow or state is set.
      VersionComment = state.VersionComment.GetValueAsUnlocalizedText();
    }

    public ObjectWorkflowState() { }
  }

  public class ExtendedObjectWorkflowState : ObjectWorkflowState
  {
    private Authentication authentication;

    public ExtendedObjectWorkflowState() : base() { }

    public Authentication Authentication
    {
      get { return authentication; }
      set { authentication = value; }
    }
  }
}
