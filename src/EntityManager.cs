/*
 * Keeps every live entity in a fixed array of MaxEntities slots and, through a queue, in lists
 * used for updating, drawing and finding entities by kind, while pools hand out reusable
 * projectiles, weapons, helmets and cigars. Adding or removing an entity changes its slot and id
 * at once, but the list changes and the manager's events wait until AddRemoveQueuedEntities drains
 * the queue. Each frame, Update runs the entities marked UpdateMe, UpdateVisibleEntities culls the
 * drawable ones against a camera, and the draw methods use that culled list. Unloading a level
 * removes every entity and resets all pools.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;

namespace Sollevia
{
  /// <summary>
  /// The EntityManager is used to update and manage lists of entities.
  /// </summary>
  public class EntityManager : ComponentBase<EntityManager>
  {
    /// <summary>
    /// 10 index bits give a mask of 1023 and room for 1024 entities. The same bit count is passed
    /// to each pool's Initialize.
    /// </summary>
    public const int EntityArrayIndexBits = 10;
    public const int EntityArrayMask      = (1 << EntityArrayIndexBits) - 1;
    public const int MaxEntities          = 1 << EntityArrayIndexBits;

    public event EntityEventHandler EntityAdded;
    public event EntityEventHandler EntityRemoved;

    public Entity[]         Entities           { get { return entities; } }    
    public List<Player>     PlayerEntities     { get { return playerEntities; } }
    public List<Entity>     RigidBodyEntities  { get { return rigidBodyEntities; } }
    public List<Projectile> ProjectileEntities { get { return projectileEntities; } }

    /// <summary>
    /// Starts at 1 and grows with each add, so a reused slot gets a new id. For example, slot 0
    /// first gets counter 1; after a removal and a new add, slot 0 gets counter 2.
    /// </summary>
    private int entityCounter = 1;
    private Entity[] entities = new Entity[MaxEntities];
    private List<Entity> drawEntities   = new List<Entity>(MaxEntities);
    private List<Entity> updateEntities = new List<Entity>(MaxEntities);
    private List<Entity> visibleEntities = new List<Entity>();
    /// <summary>
    /// Pending list updates are kept in call order, so an add then a remove of the same entity
    /// before draining is applied as an add and then a remove.
    /// </summary>
    private Queue<Pair<Entity, UpdateOperation>> queuedEntities = 
      new Queue<Pair<Entity, UpdateOperation>>(MaxEntities);
    private List<Player> playerEntities = new List<Player>();
    private List<Entity> rigidBodyEntities = new List<Entity>();
    private List<Projectile> projectileEntities = new List<Projectile>();
        
    private EntityPool<RocketProjectile> rockets         = new EntityPool<RocketProjectile>();
    private EntityPool<ShockProjectile>  shockBalls      = new EntityPool<ShockProjectile>();
    private EntityPool<CocoProjectile>   cocoProjectiles = new EntityPool<CocoProjectile>();
    private EntityPool<BananaProjectile> bananaProjectiles = new EntityPool<BananaProjectile>();
        
    private EntityPool<Katana>         katanas         = new EntityPool<Katana>(false);
    private EntityPool<MachineGun>     machineGuns     = new EntityPool<MachineGun>(false);
    private EntityPool<Shotgun>        shotguns        = new EntityPool<Shotgun>(false);
    private EntityPool<BananaCocktail> bananaCocktails = new EntityPool<BananaCocktail>(false);
    private EntityPool<RocketLauncher> rocketLaunchers = new EntityPool<RocketLauncher>(false);
    private EntityPool<ShockRifle>     shockRifles     = new EntityPool<ShockRifle>(false);
    private EntityPool<CocoFlash>      cocoFlashes     = new EntityPool<CocoFlash>(false);
        
    private EntityPool<Helmet> helmets = new EntityPool<Helmet>();
    private EntityPool<Cigar>  cigars  = new EntityPool<Cigar>();

    public EntityManager()
    {
      loadingName = "Entities";
    }

    public override void Initialize()
    {
      base.Initialize();
    }

    /// <summary>
    /// As an iterator, none of this runs until a caller enumerates it. The 0 is yielded before any
    /// pool is initialized, and the 1 only after all thirteen pools are.
    /// </summary>
    public override IEnumerable<float> OnLoadLevel(ProgressReport progressReport)
    {
      yield return 0;

      rockets.Initialize(EntityArrayIndexBits);
      shockBalls.Initialize(EntityArrayIndexBits);
      cocoProjectiles.Initialize(EntityArrayIndexBits);
      bananaProjectiles.Initialize(EntityArrayIndexBits);
      
      katanas.Initialize(EntityArrayIndexBits);
      machineGuns.Initialize(EntityArrayIndexBits);
      shotguns.Initialize(EntityArrayIndexBits);
      bananaCocktails.Initialize(EntityArrayIndexBits);
      rocketLaunchers.Initialize(EntityArrayIndexBits);
      shockRifles.Initialize(EntityArrayIndexBits);
      cocoFlashes.Initialize(EntityArrayIndexBits);
      
      helmets.Initialize(EntityArrayIndexBits);
      cigars.Initialize(EntityArrayIndexBits);

      yield return 1;
    }

    public RocketProjectile CreateRocket(Player owner, Vector3 startPos, Vector3 targetPos, 
      Vector3 targetNormal, float speed)
    {
      // Projectiles are added to the scene before Create runs, so they already hold a slot and id
      // while they set themselves up.
      RocketProjectile rocket = rockets.GetFreeEntity();
      AddEntity(rocket);
      rocket.Create(owner, startPos, targetPos, targetNormal, speed);
      
      return rocket;
    }

    public ShockProjectile CreateShockBall(Player owner, Vector3 startPos, Vector3 targetPos, 
      Vector3 targetNormal, float speed)
    {
      ShockProjectile shockBall = shockBalls.GetFreeEntity();
      AddEntity(shockBall);
      shockBall.Create(owner, startPos, targetPos, targetNormal, speed);

      return shockBall;
    }

    public CocoProjectile CreateCocoFlash(Player owner, Vector3 pos, Quaternion rotation, 
      Vector3 velocity, Vector3 angularVelocity, bool explodeOnContact)
    {
      CocoProjectile cocoFlash = cocoProjectiles.GetFreeEntity();
      AddEntity(cocoFlash);
      cocoFlash.Create(owner, pos, rotation, velocity, angularVelocity, explodeOnContact);

      return cocoFlash;
    }

    public BananaProjectile CreateBananaProjectile(Player owner, Vector3 pos, 
      Quaternion rotation, Vector3 velocity, Vector3 angularVelocity, TimeSpan explosionTime, 
      FuseEffect fuseEffect, Cue fuseSound, bool explodeOnContact)
    {
      BananaProjectile bananaProjectile = bananaProjectiles.GetFreeEntity();
      AddEntity(bananaProjectile);
      bananaProjectile.Create(owner, pos, rotation, velocity, angularVelocity, explosionTime, 
        fuseEffect, fuseSound, explodeOnContact);

      return bananaProjectile;
    }

    public Helmet CreateHelmet(Player owner)
    {
      // Helmets and cigars join the scene the same way, but only the owner, and for a cigar
      // InHand, are set here.
      Helmet helmet = helmets.GetFreeEntity();
      AddEntity(helmet);
      helmet.Owner = owner;

      return helmet;
    }

    public Cigar CreateCigar(Player owner)
    {
      Cigar cigar = cigars.GetFreeEntity();
      AddEntity(cigar);
      cigar.Owner = owner;
      cigar.InHand = false;

      return cigar;
    }

    /// <summary>
    /// Weapon types without a case throw ArgumentException. Weapons taken this way come from pools
    /// but are never added to the scene; the Release methods below return them.
    /// </summary>
    public Weapon GetWeapon(WeaponType weaponType)
    {
      switch(weaponType)
      {
      case WeaponType.Katana: return GetKatana();
      case WeaponType.MachineGun: return GetMachineGun();
      case WeaponType.Shotgun: return GetShotgun();
      case WeaponType.BananaCocktail: return GetBananaCocktail();
      case WeaponType.RocketLauncher: return GetRocketLauncher();
      case WeaponType.ShockRifle: return GetShockRifle();
      case WeaponType.CocoFlash: return GetCocoFlash();

      default:
        throw new ArgumentException(string.Format(@"Invalid weapon type: {0}", weaponType));
      }
    }

    public Katana GetKatana()
    {
      Katana katana = katanas.GetFreeEntity();
      katana.Create();

      return katana;
    }

    public MachineGun GetMachineGun()
    {
      MachineGun machineGun = machineGuns.GetFreeEntity();
      machineGun.Create();

      return machineGun;
    }

    public Shotgun GetShotgun()
    {
      Shotgun shotgun = shotguns.GetFreeEntity();
      shotgun.Create();

      return shotgun;
    }

    public BananaCocktail GetBananaCocktail()
    {
      BananaCocktail bananaCocktail = bananaCocktails.GetFreeEntity();
      bananaCocktail.Create();

      return bananaCocktail;
    }

    public RocketLauncher GetRocketLauncher()
    {
      RocketLauncher rocketLauncher = rocketLaunchers.GetFreeEntity();
      rocketLauncher.Create();

      return rocketLauncher;
    }

    public ShockRifle GetShockRifle()
    {
      ShockRifle shockRifle = shockRifles.GetFreeEntity();
      shockRifle.Create();

      return shockRifle;
    }

    public CocoFlash GetCocoFlash()
    {
      CocoFlash cocoFlash = cocoFlashes.GetFreeEntity();
      cocoFlash.Create();

      return cocoFlash;
    }

    public void ReleaseKatana(Katana katana)
    {
      katanas.ReleaseEntity(katana);
    }

    public void ReleaseMachineGun(MachineGun machineGun)
    {
      machineGuns.ReleaseEntity(machineGun);
    }

    public void ReleaseShotgun(Shotgun shotgun)
    {
      shotguns.ReleaseEntity(shotgun);
    }

    public void ReleaseBananaCocktail(BananaCocktail bananaCocktail)
    {
      bananaCocktails.ReleaseEntity(bananaCocktail);
    }

    public void ReleaseRocketLauncher(RocketLauncher rocketLauncher)
    {
      rocketLaunchers.ReleaseEntity(rocketLauncher);
    }

    public void ReleaseShockRifle(ShockRifle shockRifle)
    {
      shockRifles.ReleaseEntity(shockRifle);
    }

    public void ReleaseCocoFlash(CocoFlash cocoFlash)
    {
      cocoFlashes.ReleaseEntity(cocoFlash);
    }

    /// <summary>
    /// Update and the draw methods walk these lists with foreach, so the lists change only while
    /// the queue is drained here, outside those loops.
    /// </summary>
    public void AddRemoveQueuedEntities()
    {
      while(queuedEntities.Count > 0)
      {
        var queuedOp = queuedEntities.Dequeue();
        UpdateEntityLists(queuedOp.First, queuedOp.Second);
      }
    }

    /// <summary>
    /// Adds the given entity to the world.
    /// </summary>
    public void AddEntity(Entity entity)
    {
      // An entity that already holds an id is ignored, so adding it twice neither takes a second
      // slot nor queues a second list entry.
      if(entity.IsInScene)
        return;

      UpdateEntityArray(entity, UpdateOperation.Add);
    }

    /// <summary>
    /// Removes the given entity from the world.
    /// </summary>
    public void RemoveEntity(Entity entity)
    {
      if(!entity.IsInScene)
        return;

      UpdateEntityArray(entity, UpdateOperation.Remove);
    }

    private void UpdateEntityLists(Entity entity, UpdateOperation updateOperation)
    {
      // Update all the lists with the new entity.
      UpdateList<Entity>(drawEntities, entity, updateOperation);

      // UpdateMe is read when the queued operation is applied, not when AddEntity was called.
      if(entity.UpdateMe)
        UpdateList<Entity>(updateEntities, entity, updateOperation);

      var player = entity as Player;
      if(player != null)
        UpdateList<Player>(playerEntities, player, updateOperation);

      // An entity counts as rigid-body only when it holds a component of exactly type
      // RigidBodyComponent.
      if(entity.GetComponent<RigidBodyComponent>() != null)
        UpdateList<Entity>(rigidBodyEntities, entity, updateOperation);

      var projectile = entity as Projectile;
      if(projectile != null)
        UpdateList<Projectile>(projectileEntities, projectile, updateOperation);

      // Invoke entity event handlers.
      if(updateOperation == UpdateOperation.Add)
      {
        // These manager events fire only when the queue drains. This is after the entity's own
        // EntityAdded or EntityRemoved, which UpdateEntityArray raises at once.
        if(EntityAdded != null)
          EntityAdded(entity);
      }
      else
      {
        if(EntityRemoved != null)
          EntityRemoved(entity);
      }
    }

    protected void UpdateList<T>(List<T> list, T entity, UpdateOperation operation) where T : Entity
    {
      if(operation == UpdateOperation.Add)
      {
        list.Add(entity);
      }
      else
      {
        // List.Remove drops the first match and does nothing if the item is absent.
        list.Remove(entity);
      }
    }

    /// <summary>
    /// Adds or removes a entity. The entity is always added to the next free slot in the array.
    /// The array index, along with a counter, is (bit-wise) packed into a 32 bit integer, which makes up 
    /// the entity hash. The counter is used to make sure that deleted entities which are later replaced
    /// with other entities that are placed at the same array index can be distinguished by always comparing
    /// the full entity hash.
    /// </summary>
    protected void UpdateEntityArray(Entity entity, UpdateOperation operation)
    {
      // The list change is queued, while the slot, the id and the entity's own event change
      // immediately.
      queuedEntities.Enqueue(new Pair<Entity, UpdateOperation>(entity, operation));

      if(operation == UpdateOperation.Add)
      {
        // Find a free spot in the array
        for(int i = 0; i < entities.Length; i++)
        {
          // A linear scan takes the lowest empty slot, so freed slots are reused first.
          if(entities[i] == null)
          {
            entity.UniqueEntityId = new UniqueEntityId(i, entityCounter++);
            entities[i] = entity;
            entity.OnEntityAdded();
            break;
          }
        }
      }
      else
      {
        // Remove from array
        int arrayIndex = entity.UniqueEntityId.ArrayIndex;
        // The slot index was read first, because the Null id no longer carries it.
        entity.UniqueEntityId = UniqueEntityId.Null;
        entities[arrayIndex] = null;
        entity.OnEntityRemoved();
      }
    }

    public override void Update(TimeSpan elapsedTime)
    {

      // Entities added since the last drain are not updated until the queue drains.
      foreach(Entity entity in updateEntities)
        entity.Update(elapsedTime);
    }

    public override void OnUnloadLevel()
    {
      // RemoveAllEntities drains the queue whenever it removes at least one entity. The Clear
      // below therefore only drops operations left when no slot was occupied.
      RemoveAllEntities();
      
      queuedEntities.Clear();

      rockets.Reset();
      shockBalls.Reset();
      cocoProjectiles.Reset();
      bananaProjectiles.Reset();

      katanas.Reset();
      machineGuns.Reset();
      shotguns.Reset();
      bananaCocktails.Reset();
      rocketLaunchers.Reset();
      shockRifles.Reset();
      cocoFlashes.Reset();
      
      helmets.Reset();
      cigars.Reset();
    }

    private void RemoveAllEntities()
    {
      // Each removal is drained at once, so EntityRemoved fires for each entity before the next
      // one is removed.
      foreach(var entity in entities)
      {
        if(entity != null)
        {
          UpdateEntityArray(entity, UpdateOperation.Remove);
          AddRemoveQueuedEntities();
        }
      }
      
      // Clearing after the loop leaves every list empty, even for entries that no slot removal
      // matched.
      drawEntities.Clear();
      updateEntities.Clear();
      playerEntities.Clear();     
      rigidBodyEntities.Clear();     
      projectileEntities.Clear();

      // Ids restart from counter 1 for the next level.
      entityCounter=1;
    }

    public void UpdateVisibleEntities(Camera camera)
    {
      // The list is rebuilt on each call. The draw methods read only this list, so they show
      // whatever the last call here culled.
      visibleEntities.Clear();

      foreach(Entity entity in drawEntities)
      {
        // IsInScene excludes entities that were removed but are still in drawEntities until the
        // next drain. Reading WorldBoundingBox may rebuild the cached pose.
        if(entity.Visible && entity.IsInScene && 
          camera.Frustum.Intersects(entity.WorldBoundingBox))
        {
          visibleEntities.Add(entity);
        }
      }
    }

    public void DrawEntities(Camera camera)
    {
      foreach(Entity entity in visibleEntities)
        entity.Draw(camera);
    }

    public void DrawShadowOccluders(Camera camera, Matrix lightViewProjection)
    {
      // The shadow pass reuses the list culled against the viewing camera, not against the light.
      foreach(Entity entity in visibleEntities)
        entity.DrawShadowOccluder(camera, lightViewProjection);
    }

    public void DrawNormalDepth(Camera camera)
    {
      foreach(Entity entity in visibleEntities)
        entity.DrawNormalDepth(camera);
    }
  }
}
