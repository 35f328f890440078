/*
 * Reads the current Physics2D contacts of one root collider and reduces them to flags for support,
 * one-way platform, walls and roof, plus, optionally, the moving body that carries it. The
 * constructor fixes a layer-filtered contact filter that ignores triggers, and an optional one-way
 * layer. Each CaptureContacts call refills a reused list and turns every enabled contact's normal
 * so it points from the touched surface toward the root body. Each contact is then sorted by its
 * dominant axis against ContactNormalThreshold. A supporting body is reported only when the root
 * stands on a one-way platform and not also on solid ground.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using LayerMask = UnityEngine.LayerMask;
using Raid.Gameplay.Bodies;

namespace Raid.Gameplay.Unity.Physics
{
    /// <summary>
    /// Read-only адаптер Physics2D-контактов корневого Collider2D.
    /// Unity нормали коллайдера считает наружу от той фигуры, где определён контакт.
    /// Этот класс ориентирует их от корневого тела к сопряжённой поверхности, чтобы снимок
    /// Gameplay оставался локальным и не полагался на порядок collider-пары.
    /// </summary>
    public sealed class BodyContactProbe2D
    {
        /// <summary>
        /// A normal counts as floor, roof or wall only if its dominant component, after
        /// orientation, reaches 0.65, which is roughly within 49 degrees of that axis.
        /// EnemyGroundSupportProbe2D reuses this value for its cast normals.
        /// </summary>
        public const float ContactNormalThreshold = 0.65f;
        private const int InitialContactCapacity = 8;

        private readonly Collider2D _rootCollider;
        private readonly ContactFilter2D _contactFilter;
        private readonly List<ContactPoint2D> _contacts;
        /// <summary>
        /// -1 turns one-way handling off. Layer indices are 0 to 31, so no contacted layer equals
        /// -1 and every surface counts as solid.
        /// </summary>
        private readonly int _oneWayPlatformLayer;

        /// <summary>
        /// Without a one-way layer, every upward contact that qualifies counts as solid ground and
        /// no supporting body is ever reported.
        /// </summary>
        public BodyContactProbe2D(
            Collider2D rootCollider,
            UnityEngine.LayerMask contactLayers)
            : this(rootCollider, contactLayers, oneWayPlatformLayer: -1)
        {
        }

        public BodyContactProbe2D(
            Collider2D rootCollider,
            UnityEngine.LayerMask contactLayers,
            int oneWayPlatformLayer)
        {
            if (rootCollider == null)
            {
                throw new ArgumentNullException(nameof(rootCollider));
            }

            if (contactLayers.value == 0)
            {
                throw new ArgumentException(
                    "Маска считываемых контактов не должна быть пустой.",
                    nameof(contactLayers));
            }

            // Accepts -1 or a valid layer index. A one-way layer outside the mask is rejected
            // because the filter would never return its contacts.
            if (oneWayPlatformLayer < -1 || oneWayPlatformLayer > 31)
            {
                throw new ArgumentOutOfRangeException(nameof(oneWayPlatformLayer));
            }

            if (oneWayPlatformLayer >= 0 &&
                !GameplayPhysicsLayers.Contains(contactLayers, oneWayPlatformLayer))
            {
                throw new ArgumentException(
                    "Слой one-way platform должен входить в маску контактов.",
                    nameof(contactLayers));
            }

            _rootCollider = rootCollider;
            _oneWayPlatformLayer = oneWayPlatformLayer;
            _contactFilter = new ContactFilter2D
            {
                useLayerMask = true,
                layerMask = contactLayers,

                // Триггерные объёмы обрабатываются отдельно и не являются физической опорой.
                useTriggers = false
            };

            // Список переиспользуется между кадрами и не выделяет память после разогрева.
            _contacts = new List<ContactPoint2D>(InitialContactCapacity);
        }

        /// <summary>
        /// Physics2D обновляет контактные пары на шаге симуляции.
        /// Чтение здесь не является прогнозом: это актуальная проекция материала симуляции.
        /// </summary>
        public BodyContacts2D CaptureContacts()
        {
            // Discards the supporting-body outputs; the contact flags are the same as in the full
            // overload.
            return CaptureContacts(out _, out _);
        }

        /// <summary>
        /// Возвращает контакты и Rigidbody2D one-way платформы с наибольшей вертикальной
        /// компонентой нормали, если тело не опирается одновременно на сплошной пол.
        /// </summary>
        public BodyContacts2D CaptureContacts(
            out Rigidbody2D supportingBody,
            out Vector2 supportingVelocity)
        {
            EnsureColliderAvailable();

            _contacts.Clear();
            // GetContacts fills the list and returns the count, and the loop reads only that many
            // entries.
            int contactCount = _rootCollider.GetContacts(_contactFilter, _contacts);

            bool touchesGround = false;
            bool touchesOneWayPlatform = false;
            bool touchesLeftWall = false;
            bool touchesRightWall = false;
            bool touchesRoof = false;
            Rigidbody2D detectedSupportingBody = null;
            Vector2 detectedSupportingVelocity = Vector2.zero;
            // Starting at negative infinity lets the first moving platform that qualifies be
            // taken; later ones replace it only with a strictly larger normal y.
            float bestSupportingNormalY = float.NegativeInfinity;

            for (int index = 0; index < contactCount; index++)
            {
                ContactPoint2D contact = _contacts[index];
                // Contacts that Physics2D reports as disabled are skipped and set no flag.
                if (!contact.enabled)
                {
                    continue;
                }

                Collider2D contactedCollider = GetContactedCollider(contact);
                if (contactedCollider == null)
                {
                    continue;
                }

                // With the default of -1 this comparison is never true.
                bool isOneWayPlatform = contactedCollider.gameObject.layer == _oneWayPlatformLayer;
                Vector2 rootOrientedNormal = GetRootOrientedNormal(contact);
                float absoluteNormalX = Mathf.Abs(rootOrientedNormal.x);
                float absoluteNormalY = Mathf.Abs(rootOrientedNormal.y);

                // Доминирующая компонента нормали определяет допустимое направление разрешения.
                // Так диагональный depenetration не приклеивает тело ни к полу, ни к стене.
                if (absoluteNormalY >= absoluteNormalX)
                {
                    // Ties go to the vertical branch, so an exact 45-degree normal is tested as
                    // floor or roof, and its 0.707 component passes the threshold. A normal of
                    // (0.6, 0.8) counts as floor, while (0.8, 0.6) counts as a left wall.
                    if (rootOrientedNormal.y >= ContactNormalThreshold)
                    {
                        if (isOneWayPlatform)
                        {
                            touchesOneWayPlatform = true;

                            // Поставщик скорости контактирует с сущностью-носителем, а не с leaf-коллайдером.
                            TryCaptureSupportingBody(
                                contactedCollider,
                                rootOrientedNormal.y,
                                ref bestSupportingNormalY,
                                ref detectedSupportingBody,
                                ref detectedSupportingVelocity);
                        }
                        else
                        {
                            touchesGround = true;
                        }
                    }
                    else if (!isOneWayPlatform && rootOrientedNormal.y <= -ContactNormalThreshold)
                    {
                        // Упор головой относится к сплошному потолку. One-way platform сверху не считается потолком.
                        touchesRoof = true;
                    }
                }
                else
                {
                    // A positive x means the surface pushes the body to the right, so the wall is
                    // on its left. One-way platforms never count as walls.
                    if (!isOneWayPlatform && rootOrientedNormal.x >= ContactNormalThreshold)
                    {
                        touchesLeftWall = true;
                    }
                    else if (!isOneWayPlatform && rootOrientedNormal.x <= -ContactNormalThreshold)
                    {
                        touchesRightWall = true;
                    }
                }

                // Once all four categories are set, the remaining contacts cannot change any flag.
                if ((touchesGround || touchesOneWayPlatform) &&
                    touchesLeftWall && touchesRightWall && touchesRoof)
                {
                    // Все материальные категории уже определены; дальнейшее чтение контактов
                    // не меняет BodyContacts2D, потому что каждое поле является независимым.
                    break;
                }
            }

            bool touchesSupport = touchesGround || touchesOneWayPlatform;
            // Solid ground takes precedence. Touching both a one-way platform and ground reports
            // support but not one-way grounding, and it clears the supporting-body outputs.
            bool isGroundedOnOneWayPlatform = touchesOneWayPlatform && !touchesGround;
            // A one-way platform that is static or has no Rigidbody2D leaves
            // detectedSupportingBody null, so the outputs stay null and zero.
            if (isGroundedOnOneWayPlatform && detectedSupportingBody != null)
            {
                supportingBody = detectedSupportingBody;
                supportingVelocity = detectedSupportingVelocity;
            }
            else
            {
                supportingBody = null;
                supportingVelocity = Vector2.zero;
            }

            return new BodyContacts2D(
                touchesSupport,
                isGroundedOnOneWayPlatform,
                touchesLeftWall,
                touchesRightWall,
                touchesRoof);
        }

        /// <summary>
        /// Keeps a candidate only if its normal y beats the best so far and its Rigidbody2D exists
        /// and is not static. A rejected platform does not raise the best value, so it cannot block
        /// a lower moving one. Velocity comes from an ISupportingBodyVelocityProvider2D on the
        /// body's GameObject when there is one, otherwise from linearVelocity, and a non-finite
        /// value makes the whole capture throw.
        /// </summary>
        private static void TryCaptureSupportingBody(
            Collider2D contactedCollider,
            float groundNormalY,
            ref float bestSupportingNormalY,
            ref Rigidbody2D detectedSupportingBody,
            ref Vector2 detectedSupportingVelocity)
        {
            // При контакте с несколькими платформами выбирается наибольшая опорная нормаль.
            if (groundNormalY <= bestSupportingNormalY)
            {
                return;
            }

            Rigidbody2D body = contactedCollider.attachedRigidbody;
            if (body == null || body.bodyType == RigidbodyType2D.Static)
            {
                return;
            }

            ISupportingBodyVelocityProvider2D motionProvider =
                body.GetComponent<ISupportingBodyVelocityProvider2D>();
            Vector2 candidateVelocity = motionProvider != null
                ? motionProvider.SupportingVelocity
                : body.linearVelocity;
            EnsureFinite(candidateVelocity, "supportingVelocity");

            bestSupportingNormalY = groundNormalY;
            detectedSupportingBody = body;
            detectedSupportingVelocity = candidateVelocity;
        }

        /// <summary>
        /// The root may sit in either the collider or the otherCollider slot of a contact; the
        /// other slot holds the touched surface.
        /// </summary>
        private Collider2D GetContactedCollider(ContactPoint2D contact)
        {
            if (contact.collider == _rootCollider)
            {
                return contact.otherCollider;
            }

            if (contact.otherCollider == _rootCollider)
            {
                return contact.collider;
            }

            // Фильтр задаётся корневым коллайдером; вторичные коллайдеры тела не должны сюда попасть.
            return null;
        }

        /// <summary>
        /// Flips the normal when it points away from the centre of the root collider's bounds.
        /// Example: body centre (0, 1), contact point (0, 0) and reported normal (0, -1) give
        /// toBody (0, 1) and a dot of -1, so the result is (0, 1), an upward floor normal. A dot of
        /// exactly zero keeps the reported sign.
        /// </summary>
        private Vector2 GetRootOrientedNormal(ContactPoint2D contact)
        {
            Vector2 normal = contact.normal;

            // Контакт не имеет объектно-ориентированного порядка пары. Сравниваем направление нормали
            // с направлением от точки контакта к центру корневого коллайдера.
            Vector3 bodyCenter = _rootCollider.bounds.center;
            Vector2 toBody = new Vector2(
                bodyCenter.x - contact.point.x,
                bodyCenter.y - contact.point.y);
            if (Vector2.Dot(normal, toBody) < 0f)
            {
                normal = -normal;
            }

            return normal;
        }

        private static void EnsureFinite(Vector2 value, string parameterName)
        {
            if (float.IsNaN(value.x) || float.IsInfinity(value.x) ||
                float.IsNaN(value.y) || float.IsInfinity(value.y))
            {
                throw new InvalidOperationException(
                    $"Параметр '{parameterName}' должен содержать конечные координаты.");
            }
        }

        private void EnsureColliderAvailable()
        {
            if (_rootCollider == null)
            {
                throw new InvalidOperationException("Корневой Collider2D был уничтожен.");
            }
        }
    }
}
