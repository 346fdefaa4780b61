/*
 * Replaces a platform's native sprite with a separate child sprite, sized every frame to the
 * platform's physics rounded rectangle. It also adds visuals for some surface kinds: sand
 * decorations, lava ambience registration, a cloud foreground sprite, and a wobbling mesh membrane
 * for bubbles. Initialize finds the components, builds or reuses the children, hides the native
 * renderer and synchronizes once. LateUpdate keeps retrying Initialize until it succeeds, then
 * copies pose, sorting and color from the hidden native renderer each frame, logging only the
 * first visual error. SurfaceTuning returns a platform's enabled surface options, looking on the
 * platform first and then on its root terrain.
 */
using System;
using UnityEngine;

namespace BelteVo
{
  public sealed class SurfaceSkin : MonoBehaviour
  {
    StickyRoundedRectangle platform;
    MelvolinSurface surface;
    SpriteRenderer native;
    SpriteRenderer image;
    BubblePlatform bubble;
    CloudPlatform cloud;
    SpriteRenderer cloudFront;
    SandDecorations sandDecorations;
    Mesh mesh;
    MeshRenderer meshRenderer;
    Material membraneMaterial;
    bool initialized;
    /// <summary>
    /// Makes the bubble mesh build run at most once, even though LateUpdate can call Initialize
    /// again.
    /// </summary>
    bool meshAttempted;
    bool visualErrorLogged;
    /// <summary>
    /// Rest positions of the membrane grid; meshVertices and meshColors are refilled from it every
    /// frame, so no new arrays are allocated per frame.
    /// </summary>
    Vector3[] meshBase;
    Vector3[] meshVertices;
    Color[] meshColors;

    /// <summary>
    /// One material shared by every instance, created lazily by Material and destroyed by Release.
    /// </summary>
    static Material spriteMaterial;

    internal static Material Material
    {
      get
      {
        // Unity's == treats a destroyed material as null, so a material destroyed through Release
        // is rebuilt on the next access.
        if (spriteMaterial == null)
        {
          Shader shader = Shader.Find("Sprites/Default");
          if (shader == null)
            throw new InvalidOperationException("Shader Sprites/Default ausente.");
          spriteMaterial = new Material(shader);
          spriteMaterial.name = "MELVOLIN independent surface sprites";
        }
        return spriteMaterial;
      }
    }

    /// <summary>
    /// Returns without setting initialized when components or the model name are missing, so
    /// LateUpdate tries again next frame; a missing sprite throws, and LateUpdate catches and logs
    /// it.
    /// </summary>
    public void Initialize()
    {
      platform = GetComponent<StickyRoundedRectangle>();
      surface = GetComponent<MelvolinSurface>();
      if (platform == null || surface == null || string.IsNullOrEmpty(surface.ModelName))
        return;
      native = platform.GetSpriteRenderer() ?? GetComponent<SpriteRenderer>();
      image = ChildRenderer("_MelvolinSurfaceImage");
      WoodPlatform wood = GetComponent<WoodPlatform>();
      // A wood platform's own visual takes precedence over the sprite looked up by model name.
      image.sprite = wood != null && wood.Visual != null ? wood.Visual : MelvolinSprites.Get(surface.ModelName);
      if (image.sprite == null)
        throw new InvalidOperationException("Sprite MELVOLIN ausente: " + surface.ModelName);
      SurfaceRendering.Apply(image, native, false);
      image.drawMode = SpriteDrawMode.Simple;
      // The null check keeps repeated Initialize calls from creating a second set of decorations;
      // none are made when a MaterialBall is present.
      if (surface.Kind == SurfaceKind.Sand && sandDecorations == null && GetComponent<MaterialBall>() == null)
        sandDecorations = SandDecorations.Platform(platform);
      if (surface.Kind == SurfaceKind.Volcanic)
        LavaAmbient.Register(platform);
      if (surface.Kind == SurfaceKind.Cloud)
      {
        cloud = GetComponent<CloudPlatform>();
        // The lobes are parented to the image, so they inherit its per-frame scale and position;
        // their own local transform is reset to identity.
        Transform frontTransform = image.transform.Find("_CloudForegroundLobes");
        if (frontTransform == null)
        {
          frontTransform = new GameObject("_CloudForegroundLobes").transform;
          frontTransform.SetParent(image.transform, false);
        }
        cloudFront = frontTransform.GetComponent<SpriteRenderer>() ??
          frontTransform.gameObject.AddComponent<SpriteRenderer>();
        cloudFront.sprite = MelvolinSprites.Get("_nuvem_front");
        SurfaceRendering.Apply(cloudFront, native, true);
        frontTransform.localPosition = Vector3.zero;
        frontTransform.localScale = Vector3.one;
        frontTransform.localRotation = Quaternion.identity;
      }
      if (surface.Kind == SurfaceKind.Bubble)
      {
        bubble = GetComponent<BubblePlatform>();
        if (!meshAttempted)
        {
          meshAttempted = true;
          // On failure the renderer is disabled and dropped, so Synchronize falls back to
          // animating the flat sprite instead of the mesh.
          try
          {
            CreateBubbleMesh();
          }
          catch (Exception exception)
          {
            if (meshRenderer != null)
              meshRenderer.enabled = false;
            meshRenderer = null;
            LogVisualError(exception);
          }
        }
      }
      initialized = true;
      if (native != null)
        native.enabled = false;
      Synchronize();
    }

    /// <summary>
    /// Finds or creates the named child and resets its position and rotation; its scale is left
    /// alone because Synchronize sets it every frame.
    /// </summary>
    SpriteRenderer ChildRenderer(string childName)
    {
      Transform child = transform.Find(childName);
      if (child == null)
      {
        child = new GameObject(childName).transform;
        child.SetParent(transform, false);
      }
      child.localPosition = Vector3.zero;
      child.localRotation = Quaternion.identity;
      return child.GetComponent<SpriteRenderer>() ?? child.gameObject.AddComponent<SpriteRenderer>();
    }

    /// <summary>
    /// A 16 by 8 cell grid gives 17 × 9 = 153 vertices and 16 × 8 × 6 = 768 triangle indices,
    /// centered on the origin and spanning the sprite's bounds, with UVs running 0 to 1.
    /// </summary>
    void CreateBubbleMesh()
    {
      const int width = 16;
      const int height = 8;
      int vertexCount = (width + 1) * (height + 1);
      meshBase = new Vector3[vertexCount];
      meshVertices = new Vector3[vertexCount];
      meshColors = new Color[vertexCount];
      Vector2[] uvs = new Vector2[vertexCount];
      int[] triangles = new int[width * height * 6];
      Vector3 size = image.sprite.bounds.size;
      for (int y = 0; y <= height; y++)
        for (int x = 0; x <= width; x++)
        {
          // Row-major index: x = 3, y = 2 gives 2 × 17 + 3 = 37.
          int index = (y * (width + 1)) + x;
          float u = x / (float)width;
          float v = y / (float)height;
          meshBase[index] = new Vector3((u - 0.5f) * size.x, (v - 0.5f) * size.y, 0f);
          uvs[index] = new Vector2(u, v);
          meshColors[index] = Color.white;
        }
      for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
        {
          int index = y * (width + 1) + x;
          int triangle = (y * width + x) * 6;
          // Each cell becomes two triangles, (i, i+17, i+1) and (i+1, i+17, i+18), which cover the
          // quad between two adjacent rows.
          triangles[triangle] = index;
          triangles[triangle + 1] = index + width + 1;
          triangles[triangle + 2] = index + 1;
          triangles[triangle + 3] = index + 1;
          triangles[triangle + 4] = index + width + 1;
          triangles[triangle + 5] = index + width + 2;
        }
      mesh = new Mesh();
      mesh.name = "Bubble wave membrane";
      mesh.vertices = meshBase;
      mesh.uv = uvs;
      mesh.triangles = triangles;
      mesh.colors = meshColors;
      mesh.RecalculateBounds();
      Transform child = image.transform.Find("_MelvolinBubbleMembrane");
      if (child == null)
      {
        child = new GameObject("_MelvolinBubbleMembrane").transform;
        child.SetParent(image.transform, false);
      }
      child.localPosition = Vector3.zero;
      child.localRotation = Quaternion.identity;
      child.localScale = Vector3.one;
      MeshFilter filter = child.GetComponent<MeshFilter>() ?? child.gameObject.AddComponent<MeshFilter>();
      filter.sharedMesh = mesh;
      meshRenderer = child.GetComponent<MeshRenderer>() ?? child.gameObject.AddComponent<MeshRenderer>();
      if (meshRenderer == null)
        throw new InvalidOperationException("MeshRenderer da bolha nao foi criado.");
      // A per-instance copy, so setting this sprite's texture leaves the source material
      // untouched; OnDestroy frees it.
      membraneMaterial = new Material(SurfaceRendering.ForPlatform(native, false));
      membraneMaterial.mainTexture = image.sprite.texture;
      membraneMaterial.color = Color.white;
      meshRenderer.sharedMaterial = membraneMaterial;
      SurfaceRendering.Apply(meshRenderer, native);
      // The membrane takes over drawing, so the flat sprite is hidden.
      image.enabled = false;
    }

    void LateUpdate()
    {
      try
      {
        // Re-runs Initialize while it has not completed or a reference was lost.
        if (!initialized || platform == null || image == null)
          Initialize();
        if (platform != null && !platform.IsDestroyed && image != null)
          Synchronize();
      }
      catch (Exception exception)
      {
        LogVisualError(exception);
      }
    }

    void Synchronize()
    {
      if (native == null || image == null)
        return;
      PlatformPhysics.SynchronizePose(platform);
      if (sandDecorations != null)
        sandDecorations.Synchronize(platform, native);
      // Disabling every frame keeps the native sprite hidden whatever re-enables it between
      // frames.
      native.enabled = false;
      SurfaceRendering.Apply(image, native, false);
      image.sortingLayerID = native.sortingLayerID;
      image.sortingOrder = native.sortingOrder;
      Color color = native.color;
      image.color = color;
      bool waveBubble = surface.Kind == SurfaceKind.Bubble && bubble != null;
      // Non-bubble surfaces always show the sprite; a bubble shows it only when no membrane mesh
      // exists and its clock says it is visible.
      image.enabled = !waveBubble || (meshRenderer == null && bubble.Clock.Visible);
      if (cloud != null && cloud.Dead)
        image.enabled = false;

      DPhysicsRoundedRect shape = platform.DPhysicsShape();
      Vec2 extents = shape.CalcExtents();
      // Extents exclude the corner radius, so it is added back: extents.x = 1.5 and radius = 0.5
      // give a width of 4.
      float width = 2f * (float)(extents.x + shape.radius);
      float height = 2f * (float)(extents.y + shape.radius);
      Vector3 lossyScale = transform.lossyScale;
      Vector3 spriteSize = image.sprite.bounds.size;
      float bodyFraction = MelvolinSprites.BodyFraction(surface.ModelName);
      // Dividing by lossy scale times sprite size makes the world size match the physics shape;
      // 0.0001 guards against zero. Height is also divided by bodyFraction, so only that fraction
      // of the sprite covers the body: height 2, sprite 1, scale 1 and fraction 0.8 give a y scale
      // of 2.5.
      image.transform.localScale = new Vector3(
        width / Mathf.Max(0.0001f, Mathf.Abs(lossyScale.x) * spriteSize.x),
        height / Mathf.Max(0.0001f, Mathf.Abs(lossyScale.y) * spriteSize.y * bodyFraction),
        1f);
      Vec2 center = shape.GetRoundedRect().Pos();
      Vector3 localCenter = transform.InverseTransformPoint(new Vector3((float)center.x, (float)center.y, transform.position.z));
      // Lifts the sprite by half the extra height so its bottom meets the physics bottom: in the
      // example above, (2.5 − 2) / 2 = 0.25, and a 2.5-tall sprite centered 0.25 higher ends
      // exactly 1 below center.
      image.transform.localPosition = localCenter + new Vector3(0f,
        ((height / bodyFraction) - height) / (2f * Mathf.Max(0.0001f, Mathf.Abs(lossyScale.y))), 0f);

      if (cloud != null)
      {
        // Each unit of compression widens the cloud by 2.5% and flattens it by 12%.
        Vector3 cloudScale = image.transform.localScale;
        image.transform.localScale = new Vector3(cloudScale.x * (1f + cloud.Compression * 0.025f),
          cloudScale.y * (1f - cloud.Compression * 0.12f), cloudScale.z);
        float shake = cloud.Shake;
        float visualTime = cloud.VisualTime;
        // Different sine frequencies per axis make the shake jitter irregular instead of moving
        // along a diagonal.
        image.transform.localPosition += new Vector3(Mathf.Sin(visualTime * 43f) * shake * 0.025f,
          Mathf.Sin(visualTime * 37f) * shake * 0.018f, 0f);
        if (cloudFront != null)
        {
          // Foreground lobes appear only while the cloud is alive and occupied.
          cloudFront.enabled = !cloud.Dead && cloud.Occupied;
          SurfaceRendering.Apply(cloudFront, native, true);
          cloudFront.color = color;
          cloudFront.sortingLayerID = cloud.ForegroundLayer;
          cloudFront.sortingOrder = cloud.ForegroundOrder;
        }
      }
      if (meshRenderer != null && waveBubble)
      {
        meshRenderer.enabled = bubble.Clock.Visible;
        SurfaceRendering.Apply(meshRenderer, native);
        membraneMaterial.renderQueue = SurfaceRendering.ForPlatform(native, false).renderQueue;
        meshRenderer.sortingLayerID = native.sortingLayerID;
        meshRenderer.sortingOrder = native.sortingOrder;
        float age = (float)bubble.Clock.Age;
        // Bursting waves with a fixed 0.16 amplitude; trembling grows from 0.02 by 0.04 per unit
        // of age, so age 1 gives 0.06; other phases stay flat.
        float amplitude = bubble.Clock.Phase == BubblePhase.Bursting ? 0.16f :
          bubble.Clock.Phase == BubblePhase.Trembling ? 0.02f + age * 0.04f : 0f;
        // Bursting fades alpha linearly to zero over 0.18 of age, so age 0.09 gives 0.5.
        float alpha = bubble.Clock.Phase == BubblePhase.Bursting ?
          Mathf.Clamp01(1f - age / 0.18f) : 1f;
        for (int i = 0; i < meshBase.Length; i++)
        {
          Vector3 vertex = meshBase[i];
          // X is displaced by a sine of the vertex's y, and y by a sine of its x at 60% amplitude,
          // so the waves travel across the membrane over time.
          meshVertices[i] = vertex + new Vector3(Mathf.Sin(vertex.y * 19f + age * 31f) * amplitude,
            Mathf.Sin(vertex.x * 22f - age * 35f) * amplitude * 0.6f, 0f);
          Color vertexColor = color;
          vertexColor.a *= alpha;
          meshColors[i] = vertexColor;
        }
        mesh.vertices = meshVertices;
        mesh.colors = meshColors;
        mesh.RecalculateBounds();
      }
      else if (waveBubble)
      {
        // Fallback when no membrane mesh exists: the flat sprite is squashed and stretched
        // instead.
        float age = (float)bubble.Clock.Age;
        float tremble = bubble.Clock.Phase == BubblePhase.Trembling ? Mathf.Sin(age * 32f) * 0.025f : 0f;
        if (bubble.Clock.Phase == BubblePhase.Bursting)
        {
          // Bursting replaces the tremble with a growing stretch: age 0.1 scales x by 1.08 and y
          // by 0.92, while alpha fades as in the mesh path.
          tremble = age * 0.8f;
          color.a *= Mathf.Clamp01(1f - age / 0.18f);
          image.color = color;
        }
        Vector3 trembleScale = image.transform.localScale;
        image.transform.localScale = new Vector3(trembleScale.x * (1f + tremble), trembleScale.y * (1f - tremble), trembleScale.z);
      }
    }

    void LogVisualError(Exception error)
    {
      // The flag is set even when no log exists, so at most one error is ever written per
      // component.
      if (!visualErrorLogged && MelvolinPlugin.Log != null)
        MelvolinPlugin.Log.LogError("MELVOLIN imagem da plataforma: " + error);
      visualErrorLogged = true;
    }

    /// <summary>
    /// Frees only this instance's mesh and material; the shared sprite material is freed by
    /// Release.
    /// </summary>
    void OnDestroy()
    {
      if (mesh != null)
        Destroy(mesh);
      if (membraneMaterial != null)
        Destroy(membraneMaterial);
    }

    /// <summary>
    /// Frees the shared materials; a later Material access creates a fresh one.
    /// </summary>
    public static void Release()
    {
      SurfaceRendering.Release();
      if (spriteMaterial != null)
        Destroy(spriteMaterial);
      spriteMaterial = null;
    }
  }

  public static class SurfaceTuning
  {
    /// <summary>
    /// Falls back to the root terrain's surface when the platform has none, and returns null unless
    /// options exist and are enabled.
    /// </summary>
    public static MelvolinMapData.SurfaceOptions Get(StickyRoundedRectangle platform)
    {
      if (platform == null)
        return null;
      MelvolinSurface surface = platform.GetComponent<MelvolinSurface>();
      if (surface == null)
      {
        RootTerrain terrain = RootTerrain.From(platform);
        if (terrain != null)
          surface = terrain.GetComponent<MelvolinSurface>();
      }
      return surface != null && surface.Options != null && surface.Options.Enabled ? surface.Options : null;
    }
  }
}
