using System;
using System.Collections.Generic;
using System.Linq;

namespace Sollevia
{
  /// <summary>
  /// A class that allows for very easy implementation of the singleton pattern. Derive from this class to 
  /// automatically become a inheritable singleton. Access the singleton anywhere using ClassName.Instance, 
  /// or simply Instance if you're derived class itself.
  /// </summary>
  /// <typeparam name="T">The name derived class.</typeparam>
  /// <remarks>The singleton is set when the derived class is constructed.</remarks>
  public abstract class ComponentBase<T> : IComponent where T : class
  {
    /// <summary>
    /// One static field exists per closed generic type, so each derived class
    /// ComponentBase&lt;Derived&gt; gets its own singleton slot.
    /// </summary>
    private static T instance;
    public static T Instance { get { return instance; } }
    /// <summary>The initialization weight for this component.</summary>
    protected float initializationWeight = 1;
    /// <summary>The loading weight for this component.</summary>
    protected float loadingWeight = 1;
    /// <summary>The initialization weight for this component.</summary>
    public float InitializationWeight { get { return initializationWeight; } }
    /// <summary>The loading weight for this component.</summary>
    public float LoadingWeight { get { return loadingWeight; } }
    /// <summary>The loading name for this component.</summary>
    public string LoadingName { get { return loadingName; } }

    /// <summary>The loading name is used to print meaningful names on the loading screens. Set this
    /// in the Initialize() method of your component to identify your component on the loading screen.</summary>
    protected string loadingName;
    /// <summary>True once Initialize() has been called.</summary>
    private bool initialized;
    /// <summary>Returns true once the component has been initialized.</summary>
    public bool Initialized { get { return initialized; } }

    /// <summary>Sets the loading name to the type name and registers this object as the singleton instance.</summary>
    public ComponentBase()
    {
      // Default loading name; derived constructors run after this and may overwrite it, as
      // EntityManager does.
      loadingName = this.GetType().Name;
      // The last constructed instance wins; constructing a second object of the same type silently
      // replaces the first. If T is not the derived type, the cast yields null and Instance stays
      // null.
      instance = this as T;
    }

    /// <summary>Explicit destruction of the component.</summary>
    public static void Dispose()
    {
      // Clears only the static reference; the object itself is not disposed and remains usable
      // through any existing reference.
      instance = default(T);
    }

    /// <summary>Initialize. Will be called once only.</summary>
    public virtual void Initialize()
    {
      // Overrides must call the base method or Initialized stays false.
      initialized = true;
    }

    /// <summary>Called when a level is unloaded. Override this method to remove level-dependent content.</summary>
    public virtual void OnUnloadLevel()
    {
    }

    /// <summary>Called when a level is loaded. Override this to handle level-dependent components.
    /// This method returns an enumeration of floats. Overriding this method makes it possible to update
    /// progress bars as more content is loaded. Every value returned from this enumeration is added to 
    /// the progress bar as the component is done going through everthing that needs to be loaded.</summary>
    public virtual IEnumerable<float> OnLoadLevel(ProgressReport progressReport)
    {
      // An empty enumeration means the component adds nothing to the loading progress bar.
      return Enumerable.Empty<float>();
    }

    /// <summary>Update the component.</summary>
    public virtual void Update(TimeSpan elapsedTime)
    {
    }
  }
}
