/*
 * Represents one scene object: a model placed by a position and a rotation, a set of components
 * keyed by exact type, and the draw passes that feed its world transform into each model part's
 * effect. Setting Position or Rotation only marks the pose as changed, and the world matrix and
 * world bounding box are rebuilt the next time either is read. EntityManager assigns
 * UniqueEntityId and raises OnEntityAdded and OnEntityRemoved, so IsInScene turns true only once
 * the entity holds a slot there. Initialize must run before any draw pass or bounds query, since
 * those read the model it loads.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Sollevia
{
  public class Entity
  {
    public event EntityEventHandler EntityAdded;
    public event EntityEventHandler EntityRemoved;

    /// <summary>
    /// Gets the model used by the entity.
    /// </summary>
    public SolleviaModel Model { get { return model; } }

    public UniqueEntityId UniqueEntityId { get { return uniqueEntityId; } set { uniqueEntityId = value; } }
    /// <summary>
    /// Only Position and Rotation set poseChanged; Velocity and AngularVelocity never feed the
    /// world matrix.
    /// </summary>
    public Vector3 Position { get { return position; } set { position = value; poseChanged = true; } }
    public Vector3 Velocity { get { return velocity; } set { velocity = value; } }
    public Vector3 AngularVelocity { get { return angularVelocity; } set { angularVelocity = value; } }
    public Quaternion Rotation { get { return rotation; } set { rotation = value; poseChanged = true; } }
    public Matrix WorldMatrix 
    { 
      get 
      { 
        if(poseChanged) UpdateWorldValues();
        return worldMatrix; 
      } 

      // Only the translation and the rotation part of the given matrix are kept, and the getter
      // rebuilds worldMatrix from those two values.
      set
      {
        Position = value.Translation;
        Rotation = Quaternion.CreateFromRotationMatrix(value);
      }
    }
    public BoundingBox WorldBoundingBox { get { if(poseChanged) UpdateWorldValues(); return worldBoundingBox; } }
    public Vector3 WorldCentre
    {
      get
      {
        // Midpoint of the model's local box: for example, Min (0,0,0) and Max (2,4,2) give
        // (1,2,1). It is then moved into world space.
        Vector3 modelCentre = 0.5f * (model.BoundingBox.Max + model.BoundingBox.Min);
        return Vector3.Transform(modelCentre, WorldMatrix);
      }
    }

    /// <summary>
    /// Gets or sets the camera attached to this entity. If null no camera is attached.
    /// </summary>
    public Camera Camera { get { return (Camera)camera.Target; } set { camera.Target = value; } }

    /// <summary>
    /// Visibility of the model.
    /// </summary>
    public bool Visible { get { return visible; } set { visible = value; } }

    public bool UpdateMe { get { return updateMe; } }
    /// <summary>
    /// A Null id means the entity holds no slot in the EntityManager array.
    /// </summary>
    public bool IsInScene { get { return !uniqueEntityId.IsNull; } }
    
    public EntityNetworkType NetworkType { get { return networkType; } }
    
    protected EntityNetworkType networkType;
    protected SolleviaModel model;
    protected string modelName;
    protected bool updateMe;
    
    private Matrix worldMatrix;
    private BoundingBox worldBoundingBox;
    private UniqueEntityId uniqueEntityId;

    public virtual void OnEntityAdded()
    {
      if(EntityAdded != null)
        EntityAdded(this);
    }

    public virtual void OnEntityRemoved()
    {
      if(EntityRemoved != null)
        EntityRemoved(this);
    }

    /// <summary>
    /// Components are keyed by their runtime type, so a second component of the same type makes
    /// Dictionary.Add throw after Entity has already been set on it.
    /// </summary>
    public void AddComponent(EntityComponent component)
    {
      component.Entity = this;
      components.Add(component.GetType(), component);
    }

    /// <summary>
    /// Gets a component from the entity.
    /// </summary>
    public T GetComponent<T>() where T : EntityComponent
    {
      // Lookup is by exact type, so a component added as a subclass is not found through its base
      // type. When nothing matches, foundComponent stays null and null is returned.
      EntityComponent foundComponent;
      components.TryGetValue(typeof(T), out foundComponent);
      return (T)foundComponent;
    }

    /// <summary>
    /// Resets the entity to its default values. Also resets all components.
    /// </summary>
    public void Reset()
    {
      // Pose, velocity and model are left unchanged.
      visible = true;
      
      foreach(EntityComponent component in components.Values)
        component.Reset();
    }

    private void UpdateWorldValues()
    {
      Matrix.CreateFromQuaternion(ref rotation, out worldMatrix);
      worldMatrix.Translation = position;

      // cornersArray is static scratch space shared by every Entity, so its contents are only
      // meaningful within this call.
      model.BoundingBox.GetCorners(cornersArray);
      // The flag starts true for each rebuild and is passed by reference, so Util.Expand can tell
      // the first of the eight transformed corners from the rest. The result is an axis-aligned
      // box that can be larger than the model's own box once the entity is rotated.
      bool firstCorner = true;
      foreach(Vector3 corner in cornersArray)
        Util.Expand(ref worldBoundingBox, Vector3.Transform(corner, worldMatrix), ref firstCorner);
      
      poseChanged=false;
    }

    public virtual void Initialize()
    {
      // A model that is already set is kept. Otherwise modelName is loaded, or the placeholder
      // asset when modelName is null.
      if(model == null)
      {
        if(modelName == null)
          model = Game.Instance.Content.Load<SolleviaModel>("Misc/placeholder");
        else
          model = Game.Instance.Content.Load<SolleviaModel>(modelName);
      }
      
      foreach(EntityComponent component in components.Values)
        component.Initialize();

      foreach(SolleviaModel.ModelPart modelPart in model.ModelParts)
        Util.SetupDirectionalLighting(modelPart.Effect);
    }

    public virtual void SetCameraPosition(Camera camera)
    {
      camera.LookAt = Position;
      // The camera sits 100 units up on Y and 25 along Z from the entity, looking at its position.
      camera.Position = Position + new Vector3(0, 100, 25);
    }

    public Vector3 LocalToGlobalPosition(Vector3 localPosition)
    {
      return Vector3.Transform(localPosition, WorldMatrix);
    }

    public virtual void Draw(Camera camera)
    {
      for(int i=0;i<model.ModelParts.Count;i++)
      {
        SolleviaModel.ModelPart modelPart = model.ModelParts[i];
        Effect effect = modelPart.Effect;

        // Light inputs come from the ShadowManager and LightManager singletons, so both need live
        // instances before any entity draws.
        effect.Parameters[ModelShaderParams.World].SetValue(WorldMatrix);
        effect.Parameters[ModelShaderParams.View].SetValue(camera.ViewMatrix);
        effect.Parameters[ModelShaderParams.Projection].SetValue(camera.ProjectionMatrix);
        effect.Parameters[ModelShaderParams.LightViewProj].SetValue(Sollevia.ShadowManager.Instance.LightViewProjection);
        effect.Parameters[ModelShaderParams.ShadowMap].SetValue(Sollevia.ShadowManager.Instance.ShadowMap);

        Sollevia.LightManager.Instance.SetEffectLightParameters(effect, WorldBoundingBox);

        model.DrawPart(i);
      }
    }

    public virtual void DrawShadowOccluder(Camera camera, Matrix lightViewProjection)
    {
      for(int i=0;i<model.ModelParts.Count;i++)
      {
        SolleviaModel.ModelPart modelPart = model.ModelParts[i];
        Effect effect = modelPart.Effect;
        // The current technique is saved and restored after each part, so this pass leaves the
        // effect as Draw expects it.
        EffectTechnique tempTechnique = effect.CurrentTechnique;
        effect.CurrentTechnique = effect.Techniques[modelPart.ShadowMapTechniqueName];

        effect.Parameters[ModelShaderParams.World].SetValue(WorldMatrix);
        effect.Parameters[ModelShaderParams.View].SetValue(camera.ViewMatrix);
        effect.Parameters[ModelShaderParams.Projection].SetValue(camera.ProjectionMatrix);
        effect.Parameters[ModelShaderParams.LightViewProj].SetValue(lightViewProjection);

        model.DrawPart(i);

        effect.CurrentTechnique = tempTechnique;
      }
    }

    public virtual void DrawNormalDepth(Camera camera)
    {      
      for(int i = 0; i <model.ModelParts.Count; i++)
      {
        SolleviaModel.ModelPart modelPart = model.ModelParts[i];
        Effect effect = modelPart.Effect;
        EffectTechnique tempTechnique = effect.CurrentTechnique;
        effect.CurrentTechnique = effect.Techniques[modelPart.NormalDepthTechniqueName];

        effect.Parameters[ModelShaderParams.World].SetValue(WorldMatrix);
        effect.Parameters[ModelShaderParams.View].SetValue(camera.ViewMatrix);
        effect.Parameters[ModelShaderParams.Projection].SetValue(camera.ProjectionMatrix);

        model.DrawPart(i);

        effect.CurrentTechnique = tempTechnique;
      }
    }

    public virtual void DrawMinimap(Camera camera, float maxHeight)
    {
      for(int i = 0; i <model.ModelParts.Count; i++)
      {
        SolleviaModel.ModelPart modelPart = model.ModelParts[i];
        Effect effect = modelPart.Effect;
        EffectTechnique tempTechnique = effect.CurrentTechnique;
        // The technique named Minimap is swapped in, and maxHeight is passed to it as well.
        effect.CurrentTechnique = effect.Techniques["Minimap"];

        effect.Parameters[ModelShaderParams.MaxHeight].SetValue(maxHeight);
        effect.Parameters[ModelShaderParams.World].SetValue(WorldMatrix);
        effect.Parameters[ModelShaderParams.View].SetValue(camera.ViewMatrix);
        effect.Parameters[ModelShaderParams.Projection].SetValue(camera.ProjectionMatrix);

        model.DrawPart(i);

        effect.CurrentTechnique = tempTechnique;
      }
    }

    /// <summary>
    /// Unlike the draw passes, this switch is not undone, so it changes the technique that the
    /// other passes restore to.
    /// </summary>
    protected void SetTechnique(string techniqueName)
    {
      foreach(SolleviaModel.ModelPart modelPart in model.ModelParts)
        modelPart.Effect.CurrentTechnique = modelPart.Effect.Techniques[techniqueName];
    }

    public virtual void Update(TimeSpan elapsedTime)
    {

    }

    private Vector3 position = Vector3.Zero;
    private Vector3 velocity = Vector3.Zero;
    private Vector3 angularVelocity = Vector3.Zero;
    private Quaternion rotation = Quaternion.Identity;
    private Dictionary<Type, EntityComponent> components = new Dictionary<Type, EntityComponent>();
    /// <summary>
    /// Held weakly, so attaching a camera does not keep it alive. Camera returns null once the
    /// camera is collected or was never set.
    /// </summary>
    private WeakReference camera = new WeakReference(null);
    private bool visible = true;
    private bool poseChanged = true;
    private static Vector3[] cornersArray = new Vector3[8];
  }
}
