namespace JiraiyaMod {
    public static partial class Playtest {
        private sealed partial class bo : System.Collections.Generic.IEnumerator<object>, System.Collections.IEnumerator, System.IDisposable
        {
            /// <summary>
            /// Each call runs one step, chosen by aad, and returns true with aae as the instruction
            /// Unity waits on before the next step. Returning false ends the test.
            /// </summary>
            bool System.Collections.IEnumerator.MoveNext()
            {
                switch (aad)
                {
                    default:
                        return false;
                    case 0:
                        // aad is set to -1 before the step body runs, so a step that throws leaves
                        // the coroutine on the default branch, and it ends on the next call.
                        aad = -1;
                        aaf = new Playtest.ap();
                        ((UnityEngine.Component)Playtest.actor).gameObject.AddComponent<FixtureAim>();
                        // Very high health and regen keep the actor alive among hostile fixtures
                        // for the whole run.
                        Playtest.actor.baseMaxHealth = 100000f;
                        Playtest.actor.baseRegen = 10000f;
                        // RecalculateStats must run before maxHealth is read, or health would be
                        // filled to the old maximum.
                        Playtest.actor.RecalculateStats();
                        Playtest.actor.healthComponent.health = Playtest.actor.maxHealth;
                        ((KinematicCharacterController.BaseCharacterController)Playtest.actor.characterMotor).Motor.SetPosition(Playtest.naturalHome + UnityEngine.Vector3.up * 2f, true);
                        Playtest.actor.characterMotor.velocity = UnityEngine.Vector3.zero;
                        // First throws if the actor has no state machine named "Weapon".
                        Playtest.weapon = System.Linq.Enumerable.First(((UnityEngine.Component)Playtest.actor).GetComponents<RoR2.EntityStateMachine>(), (RoR2.EntityStateMachine machine) => machine.customName == "Weapon");
                        aae = new UnityEngine.WaitForSeconds(1f);
                        this.aad = 1;
                        return true;
                    case 1:
                        aad = -1;
                        aag = ((UnityEngine.Component)Playtest.actor).GetComponent<ExtraSkillSlots.ExtraSkillLocator>();
                        aah = ((UnityEngine.Component)Playtest.actor).GetComponent<SummonOwner>();
                        aai = ((UnityEngine.Component)Playtest.actor).GetComponent<SageController>();
                        // The placement point aaj is the anchor for the target spawn and every
                        // Bunta capture.
                        Playtest.Check("Map_Bunta_Placement", SummonActor.Placement(Playtest.actor, out aaj, out float scale), string.Concat("scale=", scale.ToString(), " point=", aaj.ToString()));
                        aak = Playtest.Target("BeetleMaster", Combat.Ground(aaj + UnityEngine.Vector3.forward * 10f, 80f) + UnityEngine.Vector3.up);
                        aae = new UnityEngine.WaitForSeconds(0.6f);
                        this.aad = 2;
                        return true;
                    case 2:
                        aad = -1;
                        // The target or its body can be missing. The victim is then null and the
                        // damage checks fail instead of throwing.
                        aaf.victim = aak ? aak.GetBody() : null;
                        if (aaf.victim)
                        {
                            // The victim gets extra health so it survives the landing and the
                            // sword. This keeps the health drops measurable.
                            aaf.victim.baseMaxHealth = 100000f;
                            aaf.victim.RecalculateStats();
                            aaf.victim.healthComponent.health = aaf.victim.maxHealth;
                        }
                        // Baseline health before the landing. It is 0 when there is no victim.
                        aal = aaf.victim ? aaf.victim.healthComponent.health : 0f;
                        // The charge is set to 1 so Bunta() can fire whatever the current
                        // cooldown.
                        aag.extraFirst.stock = 1;
                        aah.Bunta();
                        aam = aah.bunta;
                        aae = Playtest.Capture("MapBuntaLanding", 1.2f, aaj + UnityEngine.Vector3.up * 7f, new UnityEngine.Vector3(26f, 12f, 29f));
                        this.aad = 3;
                        return true;
                    case 3:
                        aad = -1;
                        Playtest.Check("Bunta_Landing_Damage", (bool)aaf.victim && aaf.victim.healthComponent.health < aal, "");
                        aan = Playtest.actor.footPosition;
                        // From here aaw counts fixed updates for StepUntilFree. It later holds a
                        // projectile count and then seconds spent waiting for the stage.
                        aaw = 0;
                        return StepUntilFree();
                    case 4:
                        aad = -1;
                        aaw++;
                        return StepUntilFree();
                    case 5:
                        aad = -1;
                        Playtest.Check("Bunta_Shared_Oil", System.Linq.Enumerable.Count(OilSystem.Actors, (OilActor p) => (bool)p && p.kind == 0 && (UnityEngine.Object)p.owner == (UnityEngine.Object)Playtest.actor) > 5, "");
                        if (aaf.victim)
                        {
                            Playtest.Check("Bunta_Coats_Target", aaf.victim.HasBuff(Plugin.OiledBuff), "");
                        }
                        // A new baseline is taken so Bunta_Tanto_Damage counts only damage done
                        // during the sword capture.
                        aal = aaf.victim ? aaf.victim.healthComponent.health : 0f;
                        aae = Playtest.Capture("MapBuntaSword", 5f, aaj + UnityEngine.Vector3.up * 7f, new UnityEngine.Vector3(26f, 12f, 29f));
                        this.aad = 6;
                        return true;
                    case 6:
                        aad = -1;
                        Playtest.Check("Bunta_Tanto_Damage", (bool)aaf.victim && aaf.victim.healthComponent.health < aal, "");
                        // If Bunta is already gone, the 2 s expiry wait is skipped.
                        if (!aam)
                        {
                            return CheckExpired();
                        }
                        aae = new UnityEngine.WaitForSeconds(2f);
                        this.aad = 7;
                        return true;
                    case 7:
                        aad = -1;
                        return CheckExpired();
                    case 8:
                        aad = -1;
                        Playtest.Check("Bunta_One_Active", System.Linq.Enumerable.Count(UnityEngine.Object.FindObjectsOfType<SummonActor>(), (SummonActor a) => (UnityEngine.Object)a.owner == (UnityEngine.Object)Playtest.actor && a.kind == SummonKind.Bunta) == 1, "");
                        aah.Clear();
                        Playtest.ClearOil();
                        // A world-layer cube 38 units tall, centred 20 above the feet, fills the
                        // space from 1 to 39 units above the actor. That leaves no room to place
                        // Bunta.
                        aao = UnityEngine.GameObject.CreatePrimitive(UnityEngine.PrimitiveType.Cube);
                        aao.layer = RoR2.LayerIndex.world.intVal;
                        aao.transform.position = Playtest.actor.footPosition + UnityEngine.Vector3.up * 20f;
                        aao.transform.localScale = new UnityEngine.Vector3(140f, 38f, 140f);
                        // Wait one fixed update so physics sees the new collider before the
                        // placement query runs.
                        aae = new UnityEngine.WaitForFixedUpdate();
                        this.aad = 9;
                        return true;
                    case 9:
                        aad = -1;
                        bool placed = SummonActor.Placement(Playtest.actor, out UnityEngine.Vector3 _, out float _);
                        aag.extraFirst.stock = 1;
                        aah.Bunta();
                        // A failed placement must not spend the charge. Stock has to still read 1
                        // after Bunta() runs, and no summon may exist.
                        Playtest.Check("Unusable_Placement_No_Cost", !placed && aag.extraFirst.stock == 1 && !aah.bunta, "placement=" + placed + " stock=" + aag.extraFirst.stock);
                        // The cube was never spawned on the network, so a local Destroy is enough.
                        UnityEngine.Object.Destroy(aao);
                        aah.Clear();
                        aae = new UnityEngine.WaitForSeconds(0.3f);
                        this.aad = 10;
                        return true;
                    case 10:
                        aad = -1;
                        if (aak)
                        {
                            UnityEngine.Networking.NetworkServer.Destroy(aak.gameObject);
                        }
                        aak = Playtest.Target("BeetleMaster", Combat.Ground(Playtest.actor.footPosition + UnityEngine.Vector3.forward * 8f, 80f) + UnityEngine.Vector3.up);
                        aae = new UnityEngine.WaitForSeconds(2f);
                        this.aad = 11;
                        return true;
                    case 11:
                        aad = -1;
                        aaf.victim = aak ? aak.GetBody() : null;
                        if (aaf.victim)
                        {
                            ((KinematicCharacterController.BaseCharacterController)aaf.victim.characterMotor).Motor.SetPosition(Combat.Ground(Playtest.actor.footPosition + UnityEngine.Vector3.forward * 8f, 80f) + UnityEngine.Vector3.up, true);
                            aaf.victim.characterMotor.velocity = UnityEngine.Vector3.zero;
                        }
                        aae = new UnityEngine.WaitForFixedUpdate();
                        this.aad = 12;
                        return true;
                    case 12:
                        aad = -1;
                        aap = SummonActor.Spawn(Playtest.actor, SummonKind.Gamaken, Combat.Ground(Playtest.actor.footPosition + UnityEngine.Vector3.forward * 3f, 80f), UnityEngine.Vector3.forward, 1f, false, 1f);
                        aae = new UnityEngine.WaitForSeconds(0.25f);
                        this.aad = 13;
                        return true;
                    case 13:
                        {
                            aad = -1;
                            // Without the beetle or its body, neither Gamaken check can run. Only
                            // the capture is taken.
                            if (!aak || !aaf.victim)
                            {
                                return CaptureGamaken();
                            }
                            RoR2.CharacterAI.BaseAI component = aak.GetComponent<RoR2.CharacterAI.BaseAI>();
                            float distance = UnityEngine.Vector3.Distance(aaf.victim.corePosition, aap.origin);
                            Playtest.Check("Gamaken_Attracts_Attention", (bool)component && (bool)component.currentEnemy.gameObject && component.currentEnemy.gameObject.name.Contains("GamakenGuard"), string.Concat("target=", (bool)component && (bool)component.currentEnemy.gameObject ? component.currentEnemy.gameObject.name : "none", " distance=", distance.ToString()));
                            UnityEngine.GameObject fireball = RoR2.LegacyResourcesAPI.Load<UnityEngine.GameObject>("Prefabs/Projectiles/Fireball");
                            // If the fireball prefab will not load, the test logs NOT_TESTED
                            // instead of failing the check.
                            if (!fireball)
                            {
                                Playtest.Log("NOT_TESTED native Fireball fixture unavailable");
                                return CaptureGamaken();
                            }
                            // The victim owns the fireball. It starts 8 units ahead of and 4 above
                            // the Gamaken origin and flies back toward it at speed 2, which is
                            // about 4 s of flight to cover the 8 units.
                            RoR2.Projectile.ProjectileManager.instance.FireProjectile(new RoR2.Projectile.FireProjectileInfo
                            {
                                projectilePrefab = fireball,
                                owner = aaf.victim.gameObject,
                                position = aap.origin + UnityEngine.Vector3.up * 4f + UnityEngine.Vector3.forward * 8f,
                                rotation = RoR2.Util.QuaternionSafeLookRotation(UnityEngine.Vector3.back),
                                damage = 10f,
                                force = 0f,
                                crit = false,
                                speedOverride = 2f
                            });
                            // aaw now counts the matching projectiles straight after firing. The
                            // check below needs this to be above zero, so a fireball that never
                            // spawned cannot pass as intercepted.
                            aaw = System.Linq.Enumerable.Count(UnityEngine.Object.FindObjectsOfType<RoR2.Projectile.ProjectileController>(), new System.Func<RoR2.Projectile.ProjectileController, bool>(aaf.vs));
                            aae = new UnityEngine.WaitForSeconds(0.3f);
                            this.aad = 14;
                            return true;
                        }
                    case 14:
                        aad = -1;
                        Playtest.Check("Gamaken_Intercepts_Projectile", aaw > 0 && !System.Linq.Enumerable.Any(UnityEngine.Object.FindObjectsOfType<RoR2.Projectile.ProjectileController>(), new System.Func<RoR2.Projectile.ProjectileController, bool>(aaf.vt)), "");
                        return CaptureGamaken();
                    case 15:
                        {
                            aad = -1;
                            if (aap)
                            {
                                UnityEngine.Networking.NetworkServer.Destroy(aap.gameObject);
                            }
                            if (aaf.victim)
                            {
                                // The same victim is reused for the song check, so its health is
                                // restored after the Gamaken step.
                                aaf.victim.baseMaxHealth = 100000f;
                                aaf.victim.RecalculateStats();
                                aaf.victim.healthComponent.health = aaf.victim.maxHealth;
                            }
                            ((KinematicCharacterController.BaseCharacterController)Playtest.actor.characterMotor).Motor.SetPosition(Combat.Ground(Playtest.naturalHome, 80f) + UnityEngine.Vector3.up * 2f, true);
                            Playtest.actor.characterMotor.velocity = UnityEngine.Vector3.zero;
                            aae = new UnityEngine.WaitForSeconds(0.3f);
                            this.aad = 16;
                            return true;
                        }
                    case 16:
                        {
                            aad = -1;
                            // The Titan stands grounded 16 units ahead as the boss. The Wisp
                            // floats 12 units ahead and 6 up as the airborne target.
                            aaq = Playtest.Target("TitanMaster", Combat.Ground(Playtest.actor.footPosition + UnityEngine.Vector3.forward * 16f, 80f) + UnityEngine.Vector3.up);
                            aar = Playtest.Target("WispMaster", Playtest.actor.corePosition + UnityEngine.Vector3.forward * 12f + UnityEngine.Vector3.up * 6f);
                            aae = new UnityEngine.WaitForSeconds(0.8f);
                            this.aad = 17;
                            return true;
                        }
                    case 17:
                        aad = -1;
                        aas = aaq ? aaq.GetBody() : null;
                        aat = aar ? aar.GetBody() : null;
                        if (aat)
                        {
                            // Only the Wisp gets extra health, so it survives Goemon long enough
                            // to show a health drop.
                            aat.baseMaxHealth = 100000f;
                            aat.RecalculateStats();
                            aat.healthComponent.health = aat.maxHealth;
                        }
                        // A charge is granted and the sage is started before the songs are entered
                        // on the weapon machine.
                        aag.extraSecond.stock = 1;
                        aai.Begin();
                        aae = new UnityEngine.WaitForSeconds(0.2f);
                        this.aad = 18;
                        return true;
                    case 18:
                        aad = -1;
                        Playtest.weapon.SetNextState(new FrogSong());
                        aae = Playtest.Capture("MapFrogSong", 1.5f, Playtest.actor.corePosition + UnityEngine.Vector3.up * 0.4f, new UnityEngine.Vector3(0.4f, 0.3f, 3.6f));
                        this.aad = 19;
                        return true;
                    case 19:
                        aad = -1;
                        Playtest.Check("Song_Ordinary_Control", (bool)aaf.victim && aaf.victim.HasBuff(Plugin.SongBuff) && aaf.victim.HasBuff(RoR2.RoR2Content.Buffs.Nullified), "alive=" + ((bool)aaf.victim && aaf.victim.healthComponent.alive) + " range=" + ((bool)aaf.victim ? UnityEngine.Vector3.Distance(aaf.victim.corePosition, Playtest.actor.corePosition) : (-1f)));
                        Playtest.Check("Song_Boss_Slow", (bool)aas && aas.HasBuff(Plugin.SongBuff), "");
                        Playtest.Check("Song_Airborne", (bool)aat && aat.HasBuff(Plugin.SongBuff), "");
                        // Baselines for the Goemon damage checks, taken just before Goemon starts.
                        aal = aat ? aat.healthComponent.health : 0f;
                        aau = aas ? aas.healthComponent.health : 0f;
                        Playtest.weapon.SetNextState(new Goemon());
                        aae = Playtest.Capture("MapGoemonParticipants", 1.3f, Playtest.actor.corePosition + UnityEngine.Vector3.forward, new UnityEngine.Vector3(2.3f, 0.8f, 4f));
                        this.aad = 20;
                        return true;
                    case 20:
                        aad = -1;
                        aae = Playtest.Capture("MapGoemonField", 1.4f, Playtest.actor.corePosition + UnityEngine.Vector3.forward * 18f + UnityEngine.Vector3.up * 5f, new UnityEngine.Vector3(26f, 15f, 24f));
                        this.aad = 21;
                        return true;
                    case 21:
                        aad = -1;
                        Playtest.Check("Goemon_Airborne_Damage", (bool)aat && aat.healthComponent.health < aal, "");
                        Playtest.Check("Goemon_Boss_Damage", (bool)aas && aas.healthComponent.health < aau, "");
                        // At least 6 burning oil actors of kind 0 must remain after Goemon.
                        Playtest.Check("Goemon_Lingering_Field", System.Linq.Enumerable.Count(OilSystem.Actors, (OilActor p) => (bool)p && p.kind == 0 && p.burning) >= 6, "");
                        if (aak)
                        {
                            UnityEngine.Networking.NetworkServer.Destroy(aak.gameObject);
                        }
                        if (aaq)
                        {
                            UnityEngine.Networking.NetworkServer.Destroy(aaq.gameObject);
                        }
                        if (aar)
                        {
                            UnityEngine.Networking.NetworkServer.Destroy(aar.gameObject);
                        }
                        Playtest.ClearOil();
                        // After enemies and oil are removed, a 2 s wait passes before the check
                        // that no Bunta was brought in as a participant.
                        aae = new UnityEngine.WaitForSeconds(2f);
                        this.aad = 22;
                        return true;
                    case 22:
                        {
                            aad = -1;
                            Playtest.Check("Participant_View_No_Bunta", !System.Linq.Enumerable.Any(UnityEngine.Object.FindObjectsOfType<SummonActor>(), (SummonActor a) => a.kind == SummonKind.Bunta && (UnityEngine.Object)a.owner == (UnityEngine.Object)Playtest.actor), "");
                            // Goemon is cast again with no enemies and no oil left, for the
                            // clear-field capture.
                            Playtest.weapon.SetNextState(new Goemon());
                            aae = Playtest.Capture("MapGoemonClear", 1.6f, Playtest.actor.corePosition + UnityEngine.Vector3.forward * 2f, new UnityEngine.Vector3(4f, 1.6f, 6f));
                            this.aad = 23;
                            return true;
                        }
                    case 23:
                        aad = -1;
                        Playtest.ClearOil();
                        aae = new UnityEngine.WaitForSeconds(1f);
                        this.aad = 24;
                        return true;
                    case 24:
                        {
                            aad = -1;
                            // FirstOrDefault gives null when blackbeach is not in the catalog. The
                            // test then ends without any stage checks.
                            aav = System.Linq.Enumerable.FirstOrDefault(RoR2.SceneCatalog.allSceneDefs, (RoR2.SceneDef s) => s.baseSceneName == "blackbeach");
                            if (!aav)
                            {
                                Playtest.Log("NOT_TESTED stage fixture unavailable");
                                return false;
                            }
                            // The cooldown and the master are saved before the stage advances,
                            // because the body is replaced on the new stage. The master is what
                            // leads back to the new body.
                            aax = aag.extraSecond.cooldownRemaining;
                            aay = Playtest.actor.master;
                            RoR2.Run.instance.AdvanceStage(aav);
                            aaw = 0;
                            return AwaitStage();
                        }
                    case 25:
                        aad = -1;
                        aaw++;
                        return AwaitStage();
                    case 26:
                        {
                            aad = -1;
                            // The old body is gone after the transition, so the actor is fetched
                            // again from the saved master. This may be null if no body has spawned
                            // yet.
                            Playtest.actor = aay ? aay.GetBody() : null;
                            Playtest.Check("Stage_Transition", (bool)RoR2.SceneInfo.instance && RoR2.SceneInfo.instance.sceneDef == aav, "");
                            Playtest.Check("Stage_Cleans_Actors", UnityEngine.Object.FindObjectsOfType<SummonActor>().Length == 0 && OilSystem.Actors.Count == 0, "");
                            // The new body must have an inactive sage and an empty extraSecond
                            // stock. The cooldown before and after is logged for comparison.
                            Playtest.Check("Stage_Sage_Cooldown", (bool)Playtest.actor && !((UnityEngine.Component)Playtest.actor).GetComponent<SageController>().Active && ((UnityEngine.Component)Playtest.actor).GetComponent<ExtraSkillSlots.ExtraSkillLocator>().extraSecond.stock == 0, "before=" + aax + " after=" + ((bool)Playtest.actor ? ((UnityEngine.Component)Playtest.actor).GetComponent<ExtraSkillSlots.ExtraSkillLocator>().extraSecond.cooldownRemaining : (-1f)));
                            UnityEngine.ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(Playtest.evidence, "NextStageHUD.png"));
                            aae = new UnityEngine.WaitForSeconds(0.3f);
                            this.aad = 27;
                            return true;
                        }
                    case 27:
                        aad = -1;
                        // The saved master is dropped before the coroutine ends.
                        aay = null;
                        return false;
                }
            }

            /// <summary>
            /// Pushes the actor 0.1 units right on each fixed update for 40 updates, about 4 units
            /// at most. It then requires the feet to have moved more than 1 unit from aan and the
            /// summon to have no colliders, so Bunta does not trap the player.
            /// </summary>
            private bool StepUntilFree()
            {
                if (aaw < 40)
                {
                    Playtest.actor.characterMotor.rootMotion += UnityEngine.Vector3.right * 0.1f;
                    aae = new UnityEngine.WaitForFixedUpdate();
                    this.aad = 4;
                    return true;
                }
                Playtest.Check("Bunta_Player_Free", UnityEngine.Vector3.Distance(Playtest.actor.footPosition, aan) > 1f && aam.GetComponentsInChildren<UnityEngine.Collider>().Length == 0, "moved=" + UnityEngine.Vector3.Distance(Playtest.actor.footPosition, aan) + " summon colliders=" + aam.GetComponentsInChildren<UnityEngine.Collider>().Length);
                aae = Playtest.Capture("MapBuntaOil", 3f, aaj + UnityEngine.Vector3.up * 7f, new UnityEngine.Vector3(26f, 12f, 29f));
                this.aad = 5;
                return true;
            }

            /// <summary>
            /// Bunta_Expires is checked first. Then Bunta is summoned twice, each time with a fresh
            /// charge, so step 8 can require that exactly one Bunta exists and repeat casts do not
            /// stack.
            /// </summary>
            private bool CheckExpired()
            {
                Playtest.Check("Bunta_Expires", !aam, "");
                aag.extraFirst.stock = 1;
                aah.Bunta();
                aag.extraFirst.stock = 1;
                aah.Bunta();
                aae = new UnityEngine.WaitForSeconds(0.1f);
                this.aad = 8;
                return true;
            }

            private bool CaptureGamaken()
            {
                aae = Playtest.Capture("MapGamaken", 0.7f, Playtest.actor.corePosition + UnityEngine.Vector3.up * 3f, new UnityEngine.Vector3(11f, 5f, 15f));
                this.aad = 15;
                return true;
            }

            /// <summary>
            /// Polls once a second, for up to 60 s, until the loaded scene is aav. It then waits
            /// another 3 s so the body can respawn. If the limit runs out it carries on anyway, and
            /// Stage_Transition fails.
            /// </summary>
            private bool AwaitStage()
            {
                if (aaw < 60 && (!RoR2.SceneInfo.instance || RoR2.SceneInfo.instance.sceneDef != aav))
                {
                    aae = new UnityEngine.WaitForSeconds(1f);
                    this.aad = 25;
                    return true;
                }
                aae = new UnityEngine.WaitForSeconds(3f);
                this.aad = 26;
                return true;
            }

            object global::System.Collections.Generic.IEnumerator<object>.Current
            {
                [global::System.Diagnostics.DebuggerHidden]
                get
                {
                    return aae;
                }
            }
            [global::System.Diagnostics.DebuggerHidden]
            void global::System.Collections.IEnumerator.Reset()
            {
                // Resetting is not supported. Create a new instance to run the test again.
                throw new global::System.NotSupportedException();
            }
            object global::System.Collections.IEnumerator.Current
            {
                [global::System.Diagnostics.DebuggerHidden]
                get
                {
                    return aae;
                }
            }
        }

        /// <summary>
        /// The map mechanics pass that Mechanics runs last: bo steps through it from step 0.
        /// </summary>
        static System.Collections.IEnumerator MapMechanics()
        {
            return new bo(0);
        }

        private sealed partial class bo
        {
            private int aad;
            private object aae;
            private ap aaf;
            private ExtraSkillSlots.ExtraSkillLocator aag;
            private SummonOwner aah;
            private SageController aai;
            private UnityEngine.Vector3 aaj;
            private RoR2.CharacterMaster aak;
            private float aal;
            private SummonActor aam;
            private UnityEngine.Vector3 aan;
            private UnityEngine.GameObject aao;
            private SummonActor aap;
            private RoR2.CharacterMaster aaq;
            private RoR2.CharacterMaster aar;
            private RoR2.CharacterBody aas;
            private RoR2.CharacterBody aat;
            private float aau;
            private RoR2.SceneDef aav;
            private int aaw;
            private float aax;
            private RoR2.CharacterMaster aay;

            [global::System.Diagnostics.DebuggerHidden]
            public bo(int state)
            {
                aad = state;
            }

            [global::System.Diagnostics.DebuggerHidden]
            void global::System.IDisposable.Dispose()
            {
                // Held references are dropped so an abandoned run keeps nothing reachable; the step becomes -2.
                aaf = null;
                aag = null;
                aah = null;
                aai = null;
                aak = null;
                aam = null;
                aao = null;
                aap = null;
                aaq = null;
                aar = null;
                aas = null;
                aat = null;
                aav = null;
                aay = null;
                aad = -2;
            }
        }

        /// <summary>
        /// The closure of MapMechanics: the victim whose fireballs vs (just fired) and vt (still
        /// flying) look for.
        /// </summary>
        private sealed class ap
        {
            public RoR2.CharacterBody victim;

            internal bool vs(RoR2.Projectile.ProjectileController p)
            {
                return p.owner == victim.gameObject;
            }

            internal bool vt(RoR2.Projectile.ProjectileController p)
            {
                return p.owner == victim.gameObject;
            }
        }
    }
}
