using System;
using UnityEngine;

namespace RagnarokJobs.SkillSystem {
  // job-level-up (st_job_level_up.wav) and job-change (levelup.wav) effects: three rising ring layers
  // with delays, a top glow, firework, puff and star dust bursts, and the job/lv/up text slab.
  public static class LevelUpVisuals {
    public const string JobChangeSound = @"data\wav\levelup.wav";
    public const string JobLevelSound = @"data\wav\effect\st_job_level_up.wav";
    const string Fx = @"data\texture\effect\";
    const float Px = 0.02f;
    static Material _textMaterial;
    static Texture2D _text;

    static readonly (string, string)[] RoTextures = {
      ("RingRiseBurst", "explosive_1_128.bmp"), ("RingRiseRed", "ring_b.bmp"), // rings
      ("RiseMagenta", "rockon.bmp"), ("TopGlow", "igle_a.bmp"),
      ("Firework", "igle_e.bmp"),
      ("Puff", "pokjuk_d.bmp"), ("StarSparkle", "pokjuk_b.bmp"),
      ("StarDust", "freeze_ice_part.bmp")
    };

    public static GameObject JobChange { get; private set; }
    public static GameObject JobLevelUp { get; private set; }

    public static void Register() => VanillaPrefabs.WhenReady(Create);

    static void Create() {
      JobChange = Get("RO_Fx_JobChange", JobChangeSound);
      JobLevelUp = Get("RO_Fx_JobLevelUp", JobLevelSound);
    }
    static GameObject Get(string name, string sound) {
      // An existing prefab is reused rather than rebuilt. Materials and textures are still applied
      // every time.
      var fx = VanillaPrefabs.Existing(name) ?? Build(name, sound);
      FxBuilder.ApplyMaterials(fx);
      ApplyRoTextures(fx);
      RoClientAudio.Get(sound);
      return fx;
    }

    static GameObject Build(string name, string sound) {
      var fx = FxBuilder.Create(name, 2.0f);
      fx.AddComponent<RoSound>().Path = sound;

      // three layers, each of three rings delayed by the given frames
      var rings = new (string Prefix, Color Color, int[] Delays)[] {
        ("RingRiseBurst", new Color(1f, 1f, 0.5f), new[] { 0, 2, 5 }),
        ("RingRiseRed", new Color(1f, 0f, 0f), new[] { 2, 4, 7 }),
        ("RiseMagenta", new Color(1f, 0f, 1f), new[] { 4, 6, 9 }),
      };
      foreach (var (prefix, color, delays) in rings) {
        for (int i = 0; i < delays.Length; i++) {
          // Delays are in frames at 60 fps. For example, 5 frames gives 0.083 s.
          float delay = delays[i] / 60f;
          // The first ring of each layer is the bright one, and its two echoes are faint.
          float alpha = i == 0 ? 0.5f : 0.15f;
          FxBuilder.Particles(fx, prefix + i, ps => {
            var main = ps.main;
            main.duration = 0.1f;
            main.startDelay = delay;
            main.startLifetime = 15f / 60f;
            main.startSpeed = 0f;
            main.startSize = 3.04f;
            main.startColor = color;
            main.maxParticles = 1;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            FxBuilder.Burst(ps, 1, 0f);
            FxBuilder.Flat(ps);
            // rise: slow first, then fast
            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.x = new ParticleSystem.MinMaxCurve(0f);
            vel.z = new ParticleSystem.MinMaxCurve(0f);
            // The ring climbs at 7.5 for just over half its life, then jumps to 29.
            vel.y = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
              new Keyframe(0f, 7.5f), new Keyframe(0.53f, 7.5f),
              new Keyframe(0.56f, 29f), new Keyframe(1f, 29f)));
            var grow = ps.sizeOverLifetime;
            grow.enabled = true;
            grow.size = new ParticleSystem.MinMaxCurve(1f,
              new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(0.53f, 0.67f), new Keyframe(1f, 0.16f)));
            Alpha(ps, alpha, alpha, 0f);
          });
        }
      }

      // top glow: rising plate, delay 10 frames
      FxBuilder.Particles(fx, "TopGlow", ps => {
        var main = ps.main;
        main.duration = 0.1f;
        main.startDelay = 10f / 60f;
        main.startLifetime = 12f / 60f;
        main.startSpeed = 0f;
        main.startSize = 1.28f;
        main.maxParticles = 1;
        main.simulationSpace = ParticleSystemSimulationSpace.Local;
        FxBuilder.Burst(ps, 1, 0f);
        var vel = ps.velocityOverLifetime;
        vel.enabled = true;
        vel.x = new ParticleSystem.MinMaxCurve(0f);
        vel.z = new ParticleSystem.MinMaxCurve(0f);
        vel.y = new ParticleSystem.MinMaxCurve(17f);
        FxBuilder.Grow(ps, 1f, 2f);
        Alpha(ps, 1f, 1f, 0.3f);
      }, Vector3.up * 1f);

      // fireworks, puffs and star dust over the player
      var at = Vector3.up * 3.8f;
      Burst(fx, "Firework0", at, 18, 11, 96, 184, 1.0f, 0f);
      Burst(fx, "Firework1", at, 27, 12, 128, 256, 1.0f, 0.25f);
      Burst(fx, "Puff0", at, 16, 10, 96, 192, 0.75f, 0.25f);
      Burst(fx, "StarSparkle0", at, 30, 30, 128, 256, 0.5f, 0f);
      Burst(fx, "StarDust0", at + Vector3.up * 0.4f, 22, 20, 138, 230, 0.5f, 0f);
      Burst(fx, "StarDust1", at + Vector3.up * 0.2f, 27, 20, 138, 230, 0.5f, 0f);
      Burst(fx, "StarDust2", at, 37, 20, 138, 230, 0.5f, 0f);

      // text slab: opens vertically, holds, closes
      FxBuilder.Particles(fx, "Text", ps => {
        var main = ps.main;
        main.duration = 0.1f;
        main.startDelay = 15f / 60f;
        main.startLifetime = 56f / 60f;
        main.startSpeed = 0f;
        main.startSize3D = true;
        main.startSizeX = 2.8f;
        main.startSizeY = 0.74f;
        main.maxParticles = 1;
        FxBuilder.Burst(ps, 1, 0f);
        var grow = ps.sizeOverLifetime;
        grow.enabled = true;
        grow.separateAxes = true;
        grow.x = new ParticleSystem.MinMaxCurve(1f);
        // The slab opens to a 1.19 overshoot by 18%, settles at 1, holds until 80%, then closes to
        // nothing.
        grow.y = new ParticleSystem.MinMaxCurve(1f,
          new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(0.18f, 1.19f),
            new Keyframe(0.27f, 1f), new Keyframe(0.8f, 1f), new Keyframe(1f, 0f)));
        Alpha(ps, 0.75f, 0.75f, 0.75f);
      }, Vector3.up * 2.4f);

      FxBuilder.Register(fx);
      return fx;
    }

    static void Burst(GameObject go, string name, Vector3 at, int startFrame, int frames,
      int fromPx, int toPx, float alphaFrom, float alphaTo) {
      FxBuilder.Particles(go, name, ps => {
        var main = ps.main;
        main.duration = 0.1f;
        main.startDelay = startFrame / 60f;
        main.startLifetime = frames / 60f;
        main.startSpeed = 0f;
        main.startSize = fromPx * Px;
        // The angle is drawn once when the prefab is built, so every play of that prefab shares
        // it.
        main.startRotation = UnityEngine.Random.value * Mathf.PI * 2f;
        main.maxParticles = 1;
        FxBuilder.Burst(ps, 1, 0f);
        // Sizes are given in pixels at Px per pixel. For example, 96 px is 1.92 units, growing by
        // 184 / 96 ≈ 1.92 times.
        FxBuilder.Grow(ps, 1f, (float)toPx / fromPx);
        Alpha(ps, alphaFrom, alphaFrom, alphaTo);
      }, at);
    }
    // white colour with alpha keys at start, middle and end
    static void Alpha(ParticleSystem ps, float a, float b, float c) {
      var col = ps.colorOverLifetime; col.enabled = true;
      var gradient = new Gradient();
      gradient.SetKeys(
        new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
        new[] { new GradientAlphaKey(a, 0f), new GradientAlphaKey(b, 0.5f), new GradientAlphaKey(c, 1f) });
      col.color = new ParticleSystem.MinMaxGradient(gradient);
    }

    // the RO plates, and the job/lv/up text slab
    static void ApplyRoTextures(GameObject fx) {
      FxBuilder.ApplyRoTextures(fx, RoTextures);

      // without the text texture the slab is switched off
      var text = fx.transform.Find("Text");
      if (!text) return;
      var slab = TextTexture();
      // The slab is hidden when any of the three bitmaps is missing.
      text.gameObject.SetActive(slab != null);
      var shader = Shader.Find("Sprites/Default");
      if (slab != null && shader) {
        // The material is made once and keeps the first slab. The slab itself is cached, so it
        // stays the same.
        if (!_textMaterial) _textMaterial = new Material(shader) { name = "RO_JobLvUpText", mainTexture = slab };
        text.GetComponent<ParticleSystemRenderer>().sharedMaterial = _textMaterial;
      }
    }

    // job.bmp, lv.bmp and up.bmp laid over one another, the most opaque pixel winning
    static Texture2D TextTexture() {
      // Only a complete slab is cached. A missing bitmap returns null, and the build is tried
      // again on the next call.
      if (_text) return _text;
      var bmps = new[] { "job.bmp", "lv.bmp", "up.bmp" };
      Color32[] slab = null; int w = 0, h = 0;
      foreach (var bmp in bmps) {
        var tex = RoClientTexture.Get(Fx + bmp);
        if (!tex) return null;
        var px = tex.GetPixels32();
        if (slab == null) { slab = px; w = tex.width; h = tex.height; }
        else for (int i = 0; i < slab.Length && i < px.Length; i++) if (px[i].a > slab[i].a) slab[i] = px[i];
      }
      _text = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = "RO_JobLvUp", wrapMode = TextureWrapMode.Clamp };
      _text.SetPixels32(slab);
      _text.Apply();
      return _text;
    }
  }

  // the lock-on: a red rotating marker at the feet of the locked-on character, a red light on it,
  // and a camera focus that pulls the view in while locked
  public static class LockOn {
    const float PickCone = 30f;      // half-angle around the camera view
    const float NearRange = 15f;     // out of sight, the nearest one still within reach gets it
    public const float Range = 40f;
    public const float DropRange = 50f; // out of reach, or unseen for LostGrace -> released

    public const float MeleeRange = 6f;
    static Character _target;
    static float _lastSeen;
    static Vector2 _offset;   // the mouse push past the base view
    static int _pushSide;     // the pushes must build one way
    static int _lastPushSide;
    static float _pushAmount;
    static float _pushLast;
    static bool _pushCounted;
    const float LostGrace = 3f;
    const float Follow = 10f;
    const float AimRadius = 8f;
    const float PushMin = 1.5f;
    const float PushGap = 0.12f;
    const float DoublePush = 0.6f;
    public static Character Target => _target && !_target.IsDead() ? _target : null;

    public static void Toggle(Player p) {
      if (_target) { Release(); return; }
      var pick = Pick(p);
      if (!pick) { p.Message(MessageHud.MessageType.TopLeft, "No target"); return; }
      _target = pick;
      _lastSeen = Time.time;
    }

    public static void Release() { _target = null; _baseFor = null; }

    public static void Update(Player p) {
      // a dead or missing player lets go of the target
      if (_target && (p == null || p.IsDead())) Release();
      if (_target) {
        if (InSight(_target)) _lastSeen = Time.time;
        float dist = Vector3.Distance(p.transform.position, _target.transform.position);
        if (_target.IsDead()) {
          // a dead target hands the lock to the nearest one
          var prev = _target;
          // The field is cleared first so that, if no other enemy is within NearRange, the lock
          // simply ends. Nearest also skips the dead one.
          _target = null;
          _target = Nearest(p, NearRange, prev);
          _lastSeen = Time.time;
        }
        else if (dist > DropRange || Time.time - _lastSeen > LostGrace) Release();
      }
      ShowMarker(Target);
      // Focus moves by dt / FocusFade each frame, so a full fade in or out takes 0.35 s.
      _focus = Mathf.MoveTowards(_focus, Target ? 1f : 0f, Time.deltaTime / FocusFade);
      Focus.Apply(_focus);
      ShowGlow(Target);
    }

    // ---- camera focus: the camera distance pulls in to at most FocusDistance and the fov narrows,
    // both blended by the focus amount
    const float FocusDistance = 3f;
    const float FocusFovCut = 8f; // degrees off the camera's own fov
    public static float FocusAmount => _focus;
    /// <summary>
    /// The pull-in only ever shortens the distance. For example, 6 m at focus 0.5 gives Lerp(6, 3,
    /// 0.5) = 4.5 m, while 2 m stays 2 m.
    /// </summary>
    internal static float FocusedDistance(float distance) => Mathf.Lerp(distance, Mathf.Min(distance, FocusDistance), _focus);
    internal static float FocusedFov(float fov) => fov - FocusFovCut * _focus;

    // ---- enemy highlight: a pulsing red light on the locked character
    static void ShowGlow(Character t) {
      // The light follows the focus amount, so it is off whenever focus has faded to zero, even if
      // the lock is still held.
      if (!t || _focus <= 0f) { if (_glow) _glow.enabled = false; return; }
      if (!_glow) {
        var glowGo = new GameObject("RO_LockOnGlow");
        UnityEngine.Object.DontDestroyOnLoad(glowGo);
        _glow = glowGo.AddComponent<Light>();
        _glow.type = LightType.Point;
        _glow.color = new Color(1f, 0.18f, 0.1f);
        _glow.shadows = LightShadows.None;
      }
      _glow.enabled = true;
      _glow.transform.position = t.GetCenterPoint() + Vector3.up * StickRearm;
      _glow.range = 2.5f + t.GetRadius() * 2f;
      // The light pulses between 1.2 and 2.0, scaled by focus.
      _glow.intensity = (1.6f + 0.4f * Mathf.Sin(Time.time * 4f)) * _focus;
    }
    static Light _glow;

    // living, non-player enemies; the pick prefers the one nearest the camera's aim inside a cone,
    // and falls back to the nearest one in reach
    static bool Lockable(Player p, Character c)
      => c && c != p && !c.IsDead() && !c.IsPlayer() && BaseAI.IsEnemy(p, c);

    static readonly int BlockMask = LayerMask.GetMask("Default", "static_solid", "Default_small",
                                                      "piece", "terrain", "vehicle");

    static Character Pick(Player p) {
      var eye = GameCamera.instance ? GameCamera.instance.transform.position : p.GetEyePoint();
      var fwd = GameCamera.instance ? GameCamera.instance.transform.forward : p.GetLookDir();
      Character best = null; float bestScore = float.MaxValue;
      foreach (var c in Character.GetAllCharacters()) {
        if (!Lockable(p, c)) continue;
        float dist = Vector3.Distance(p.transform.position, c.transform.position);
        if (dist > Range + c.GetRadius()) continue;
        var to = c.GetCenterPoint() - eye;
        // the enemy fills more of the view the nearer it is: the cone covers its ball at the aim point
        float angular = Vector3.Angle(fwd, to) - (Mathf.Rad2Deg * Mathf.Atan2(c.GetRadius(), Mathf.Max(0.5f, to.magnitude)));
        if (angular > PickCone) continue;
        if (!InSight(c)) continue;
        // Aim dominates the score. For example, 10° off at 20 m scores 20 + 1 = 21, and a
        // point-blank enemy 11° off loses to it.
        float score = Mathf.Max(0f, angular) * 2f + dist * 0.05f;
        if (score < bestScore) { best = c; bestScore = score; }
      }
      // If nothing inside the cone is in sight, the pick falls back to the nearest enemy within
      // NearRange. This may still be null.
      return best ? best : Nearest(p, NearRange, null);
    }

    // the nearest attackable character in reach, in sight
    static Character Nearest(Player p, float range, Character skip) {
      Character best = null; float bestDist = range;
      foreach (var c in Character.GetAllCharacters()) {
        if (c == skip || !Lockable(p, c) || !InSight(c)) continue;
        float dist = Vector3.Distance(p.transform.position, c.transform.position);
        if (dist < bestDist) { best = c; bestDist = dist; }
      }
      return best;
    }
    // ---- the grip on the view ----

    // right switches to the next enemy to the right of the target as seen from the camera, left to the left
    static void Switch(Player p, int side) {
      if (!_target || !GameCamera.instance) return;
      var eye = GameCamera.instance.transform.position;
      var baseDir = _target.GetCenterPoint() - eye; baseDir.y = 0;
      Character best = null; float bestAngle = 180f;
      foreach (var c in Character.GetAllCharacters()) {
        if (c == _target || !Lockable(p, c) || !InSight(c)) continue;
        if (Vector3.Distance(p.transform.position, c.transform.position) > Range) continue;
        var dir = c.GetCenterPoint() - eye; dir.y = 0;
        float angle = Vector3.SignedAngle(baseDir, dir, Vector3.up) * side;
        // Only enemies on the requested side are taken, and the smallest turn from the current
        // target wins. If there are none, the lock stays.
        if (angle <= 0 || angle >= bestAngle) continue;
        best = c; bestAngle = angle;
      }
      if (!best) return;
      _target = best; _lastSeen = Time.time;
    }

    static bool InSight(Character c) {
      // aimed at the centre of the mass - the feet are in the ground
      return !Physics.Linecast(GameCamera.instance ? GameCamera.instance.transform.position : c.GetCenterPoint(),
                               c.GetCenterPoint(), out var hit, BlockMask)
        || hit.collider.GetComponentInParent<Character>() == c;
    }

    static Quaternion _baseYaw; static float _basePitch; static Character _baseFor; // the view it pulls against

    const float StickPush = 0.6f;
    const float StickRearm = 0.3f;       // the stick back at centre re-arms the next deflection

    // two pushes a moment apart to the same side are a deliberate switch
    static float _lastPushTime = -10f;

    // one switch per stick deflection, re-armed at centre
    static bool _stickArmed = true;

    // the view eases toward the target every frame; the mouse adds an offset clamped to a cone
    // around it, and pushing past the cone switches targets
    internal static bool Look(Player p, Vector2 mouseLook) {
      var t = Target; if (!t || !GameCamera.instance) return false;
      var eye = GameCamera.instance.transform.position;
      var to = t.GetCenterPoint() - eye;
      var flat = new Vector3(to.x, 0f, to.z);
      // A target straight above or below gives no horizontal direction to turn to.
      if (flat.sqrMagnitude < 0.01f) return false;
      var baseRot = Quaternion.LookRotation(flat);
      float basePitch = Mathf.Clamp(-Mathf.Atan2(to.y, flat.magnitude) * Mathf.Rad2Deg, -60f, 60f);
      if (_baseFor != t) {
        // The player's own look is taken as the start only on a fresh lock. When switching, the
        // eased base carries over, so the view glides instead of jumping.
        if (_baseFor == null) { _baseYaw = p.m_lookYaw; _basePitch = p.m_lookPitch; }
        _baseFor = t;
        _offset = Vector2.zero;
        _pushSide = 0; _lastPushTime = -10f;
      }
      // the ease toward the target: 1-e^(-10dt), so 100ms has it 63% home
      float ease = 1f - Mathf.Exp(-Follow * Time.deltaTime);
      _baseYaw = Quaternion.Slerp(_baseYaw, baseRot, ease);
      _basePitch = Mathf.Lerp(_basePitch, basePitch, ease);
      // The cone is 8° plus the target's angular radius, so big or near enemies leave more room to
      // look around.
      float cone = AimRadius + Mathf.Rad2Deg * Mathf.Atan2(t.GetRadius(), Mathf.Max(0.5f, to.magnitude));
      var prev = _offset;
      _offset = Vector2.ClampMagnitude(prev + mouseLook, cone);
      bool pushed = ZInput.IsGamepadActive()
        ? StickPushed(_offset, cone, out var stickSide) : Pushed(prev + mouseLook - _offset, out stickSide);
      if (pushed) Switch(p, stickSide);
      p.m_lookYaw = _baseYaw * Quaternion.Euler(0f, _offset.x, 0f);
      // Pitch is clamped short of ±90° so the eye rotation never flips.
      p.m_lookPitch = Mathf.Clamp(_basePitch - _offset.y, -89f, 89f);
      p.UpdateEyeRotation(); p.m_lookDir = p.m_eye.forward;
      return true;
    }

    static bool Pushed(Vector2 over, out int side) {
      side = 0;
      float now = Time.time;
      // Tiny or mostly vertical overflow is not a sideways push. Those frames leave the running
      // sum untouched.
      if (Mathf.Abs(over.x) < 0.01f || Mathf.Abs(over.x) < Mathf.Abs(over.y)) return false;
      side = over.x > 0f ? 1 : -1;
      // Overflow builds into one push only while frames come less than PushGap (0.12 s) apart and
      // stay on the same side. A pause or a reversal starts the sum again from zero.
      if (now - _pushLast > PushGap || side != _pushSide) { _pushSide = side; _pushAmount = 0f; _pushCounted = false; }
      _pushAmount += Mathf.Abs(over.x); _pushLast = now;
      // At least PushMin (1.5) degrees must pile up before the push counts. After that, holding
      // against the edge adds nothing until the push breaks off.
      if (_pushCounted || _pushAmount < PushMin) return false;
      _pushCounted = true;                                           // a held push counts once
      return CountPush(side);
    }

    static bool StickPushed(Vector2 offset, float radius, out int side) {
      side = 0;
      float x = ZInput.GetJoyRightStickX() * (PlayerController.m_invertCameraX ? -1f : 1f);
      // Letting the stick back under StickRearm (0.3) re-arms it. Only one switch can come from
      // each deflection.
      if (Mathf.Abs(x) < StickRearm) { _stickArmed = true; return false; }
      if (!_stickArmed || Mathf.Abs(x) < StickPush) return false;
      side = x > 0f ? 1 : -1;
      // The stick counts only when the offset is already at the cone's edge, within 0.05°, and at
      // least half the radius lies toward that side. Swinging the view inside the cone never
      // switches.
      if (offset.magnitude < radius - 0.05f || offset.x * side < radius * 0.5f) return false;
      _stickArmed = false;
      return CountPush(side);
    }

    static bool CountPush(int side) {
      float now = Time.time;
      // A switch needs two counted pushes to the same side less than DoublePush (0.6 s) apart. On
      // success the time is reset to -10, so a third push starts a new pair instead of switching
      // again at once.
      if (_lastPushSide == side && now - _lastPushTime < DoublePush) { _lastPushTime = -10f; return true; }
      _lastPushSide = side; _lastPushTime = now;
      return false;
    }

    // the avatar faces the locked target when close enough to connect, flat (y zeroed);
    // m_body is turned with it
    public static void FaceForMelee(Player p) {
      var t = Target; if (!t) return;
      // Melee reach is counted to the target's surface, 6 m plus its radius.
      if (Vector3.Distance(p.transform.position, t.transform.position) > MeleeRange + t.GetRadius()) return;
      var dir = t.transform.position - p.transform.position; dir.y = 0;
      if (dir.sqrMagnitude < 0.01f) return;
      var rot = Quaternion.LookRotation(dir.normalized);
      p.transform.rotation = rot;
      if (p.m_body) p.m_body.rotation = rot;
    }

    // ---- the marker ----
    static GameObject _marker;
    static Material _markerMaterial;
    static float _markerAngle;
    static float _focus;                 // 0..1: the view's grip (FocusFade)
    const float FocusFade = 0.35f;       // seconds in and back out

    static void ShowMarker(Character t) {
      if (!t) { if (_marker) _marker.SetActive(false); return; }
      if (!_marker && !MakeMarker()) return;
      _marker.SetActive(true);
      // The marker turns 90° per second, one full turn every 4 s.
      _markerAngle += 90f * Time.deltaTime;
      // A radius of 0.5 gives a 1.8 m marker, with the pulse adding up to ±6%.
      float size = t.GetRadius() * 2f + 0.8f;
      // the throb: a gentle scale pulse
      float pulse = 1f + 0.06f * Mathf.Sin(Time.time * 5f);
      _marker.transform.position = t.transform.position + Vector3.up * 0.08f; // feet
      _marker.transform.rotation = Quaternion.Euler(0f, _markerAngle, 0f);
      _marker.transform.localScale = Vector3.one * size * pulse;
    }

    static bool MakeMarker() { // magic_target.tga marker
      var shader = Shader.Find("Sprites/Default");
      if (!shader) return false;
      var tex = RoClientTexture.GetAdditive(@"data\texture\effect\magic_target.tga");
      // If the client texture is missing, the built-in ring is used instead.
      if (!tex) tex = FxBuilder.RingTexture;
      _markerMaterial = new Material(shader) {
        name = "RO_LockOn", mainTexture = tex, color = new Color(1f, 0.25f, 0.2f, 0.95f),
        renderQueue = 3100 // over the ground, clear of the transparents
      };
      _marker = new GameObject("RO_LockOnMarker");
      UnityEngine.Object.DontDestroyOnLoad(_marker);
      _marker.AddComponent<MeshFilter>().sharedMesh = BuffRings.Quad;
      var mr = _marker.AddComponent<MeshRenderer>();
      mr.sharedMaterial = _markerMaterial;
      mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
      mr.receiveShadows = false;
      return true;
    }

    public static void Destroy() {
      if (_marker) UnityEngine.Object.Destroy(_marker);
      if (_markerMaterial) UnityEngine.Object.Destroy(_markerMaterial);
      if (_glow) UnityEngine.Object.Destroy(_glow.gameObject);
      // Focus is zeroed and applied before release, so the camera goes straight back to its own
      // distance and fov.
      _focus = 0f; Focus.Apply(0f);
      Release();
    }
  }
}
