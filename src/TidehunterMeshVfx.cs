using UnityEngine;

namespace TidehunterMod
{
    /// <summary>
    /// Moves one effect object through its life by its shape, after its delay, and destroys it when the life
    /// ends. Until the delay has passed it keeps the zero scale that TidehunterFx.Spawn gives it.
    /// </summary>
    internal sealed class TidehunterMeshVfx : MonoBehaviour
    {
        internal enum Shape { Wave, Sprite, Ring, Trail, Tentacle, Droplet }

        private static readonly Vector3 Gravity = new Vector3(0f, -9.81f, 0f);

        private Shape _shape;
        private float _life, _width, _height, _radius, _travel, _delay, _age;
        private Vector3 _direction, _origin, _velocity;
        private Quaternion _rotation;

        internal void Configure(Shape shape, float life, float width, float height, float radius, float travel,
            Vector3 direction, Vector3 position, float delay, Vector3 velocity, Quaternion rotation)
        {
            _shape = shape;
            _life = life;
            _width = width;
            _height = height;
            _radius = radius;
            _travel = travel;
            _direction = direction.normalized;
            _origin = position;
            _delay = delay;
            _velocity = velocity;
            _rotation = rotation;
        }

        private void Update()
        {
            _age += Time.deltaTime;
            float time = _age - _delay;
            if (time < 0f) return;
            if (time >= _life)
            {
                Destroy(gameObject);
                return;
            }
            float progress = time / _life;
            Vector3 position = _origin;
            Vector3 scale;
            switch (_shape)
            {
                case Shape.Wave:
                    // Travels the whole distance over its life and widens as it goes.
                    position = _origin + _direction * (_travel * progress);
                    scale = new Vector3(_width * Mathf.Lerp(0.45f, 1f, progress), _height, 1f);
                    break;
                case Shape.Ring:
                    scale = new Vector3(_radius * progress, _height, _radius * progress);
                    break;
                case Shape.Trail:
                    // The disc is centred on its object, so the centre moves along with half the length.
                    position = _origin + _direction * (_travel * progress * 0.5f);
                    scale = new Vector3(_width, _height, _travel * progress * 0.5f);
                    break;
                case Shape.Tentacle:
                    // Rises in the first half of its life and stands for the rest.
                    scale = new Vector3(_width, _height * Mathf.Min(1f, progress * 2f), _width);
                    break;
                case Shape.Droplet:
                    position = _origin + _velocity * time + Gravity * (0.5f * time * time);
                    scale = new Vector3(_width, _height, 1f);
                    break;
                default:
                    scale = new Vector3(_width, _height, 1f) * Mathf.Lerp(0.3f, 1f, progress);
                    break;
            }
            transform.SetPositionAndRotation(position, _rotation);
            transform.localScale = scale;
        }
    }
}
