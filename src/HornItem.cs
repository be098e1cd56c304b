using UnityEngine;

namespace HornMod
{
    /// <summary>
    /// Unity runs this script's event methods after scripts with a lower execution order.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    public class HornItem : ShipItem
    {
        // Donde queda el cuerno con el click derecho.
        private const float distanciaBoca = 0.35f;
        private const float alturaBoca = -0.15f;
        private const float giroBoca = 0f;
        // giro lateral del cuerno al tocarlo
        private const float giroLateral = 90f;
        // velocidad de la transicion de posicion y giro
        private const float velocidad = 6f;
        // segundos que tarda en apagarse el sonido
        private const float duracionFundido = 0.12f;

        // valor de volumen original que lee del componente del sonido
        private float volumenOriginal = 1f;
        private AudioSource sonido;

        // distancia de agarre original, guardada al cargar
        private float distanciaInicial;
        /// <summary>
        /// Extra yaw in degrees applied in ExtraLateUpdate; it stays 0 while the horn is not in
        /// use.
        /// </summary>
        private float giroActual;

        // Se pone a true mientras se mantiene el alt y se reinicia en cada ExtraLateUpdate
        private bool usando;

        // controla si soltaste el alt si lo dejaste de presionar

        private bool estabaUsando;
        /// <summary>
        /// Starts true, so a horn loaded from a save can be played without releasing the button
        /// first.
        /// </summary>
        private bool botonLiberado = true;
        private bool yaSono;
        // Marca si el boton se ha pulsado en este fotograma. Si nadie lo
        // pulsa, vuelve a poder pulsarse (ver ExtraLateUpdate).
        private bool pulsadoEsteFotograma;

        public override void OnLoad()
        {
            sonido = GetComponent<AudioSource>();
            // Read once. Fading out restores this value, so the next Play starts at full volume.
            if (sonido != null) { volumenOriginal = sonido.volume; }

            // guarda la distancia original para volver a ella al dejar de tocar
            distanciaInicial = holdDistance;
            Debug.Log("HornItem cargado. AudioSource encontrado: " + (sonido != null));
        }

        // tras comprarlo hay que soltar el boton antes de poder tocar
        public override void OnBuy()
        {
            botonLiberado = false;
        }

        public override void OnAltHeld()
        {
            // Set before the early return, so holding the button before purchase still keeps
            // botonLiberado false.
            pulsadoEsteFotograma = true;
            // solo desde que se paga y con el boton ya soltado antes (ver
            // botonLiberado en OnBuy y ExtraLateUpdate)
            if (!sold || !botonLiberado || distanciaInicial == 0f) { return; }

            usando = true;
            // se acerca poco a poco hasta la boca
            holdDistance = Mathf.Lerp(holdDistance, distanciaBoca, Time.deltaTime * velocidad);
            holdHeight = Mathf.Lerp(holdHeight, alturaBoca, Time.deltaTime * velocidad);
            heldRotationOffset = Mathf.Lerp(heldRotationOffset, giroBoca, Time.deltaTime * velocidad);
            giroActual = Mathf.Lerp(giroActual, giroLateral, Time.deltaTime * velocidad);

            // Pressing again during a fade brings the volume straight back to full.
            if (sonido != null && sonido.isPlaying) { sonido.volume = volumenOriginal; }
            // la primera pulsacion pone el sonido en marcha una sola vez
            // mientras se mantiene el boton
            if (!yaSono && sonido != null && !sonido.isPlaying)
            {
                sonido.Play();
                yaSono = true;
                Debug.Log("HornItem: sonando");
            }
        }

        public override void ExtraLateUpdate()
        {
            // Si ningun mod ha pulsado el boton en todo este fotograma, es que
            // esta levantado de verdad y se puede volver a tocar.
            if (!pulsadoEsteFotograma) { botonLiberado = true; }
            pulsadoEsteFotograma = false;

            // Al dejar de usarlo el sonido se va bajando poco a poco hasta el
            // silencio, se para y se le devuelve el volumen original.
            if (sonido != null && sonido.isPlaying && (!usando || held == null))
            {
                // The rate is volumenOriginal / 0.12 per second, so full volume reaches silence in
                // 0.12 s whatever its level. For example, 0.8 gives about 6.7 per second.
                sonido.volume = Mathf.MoveTowards(sonido.volume, 0f, Time.deltaTime * volumenOriginal / duracionFundido);
                if (sonido.volume <= 0.001f) { sonido.Stop(); sonido.volume = volumenOriginal; }
            }

            // Sin distancia original guardada no se mueve nada.
            if (distanciaInicial == 0f) { return; }

            // Sin cuerno en la mano se vuelve a la posicion original
            if (held == null)
            {
                // With nothing held, the position snaps back instead of easing, and every use flag
                // is cleared.
                holdDistance = distanciaInicial;
                holdHeight = 0f;
                giroActual = 0f;
                estabaUsando = false;
                yaSono = false;
                usando = false;
                return;
            }

            if (usando)
            {
                estabaUsando = true;
            }
            else
            {
                // al soltar el click se vuelve poco a poco a la posicion original
                yaSono = false;

                if (estabaUsando)
                {
                    holdDistance = Mathf.Lerp(holdDistance, distanciaInicial, Time.deltaTime * velocidad);
                    holdHeight = Mathf.Lerp(holdHeight, 0f, Time.deltaTime * velocidad);
                    heldRotationOffset = Mathf.Lerp(heldRotationOffset, 0f, Time.deltaTime * velocidad);
                    giroActual = Mathf.Lerp(giroActual, 0f, Time.deltaTime * velocidad);
                    // ya estando casi en la posicion original se fija del todo
                    if (Mathf.Abs(holdDistance - distanciaInicial) < 0.01f)
                    {
                        holdDistance = distanciaInicial;
                        holdHeight = 0f;
                        heldRotationOffset = 0f;
                        giroActual = 0f;
                        estabaUsando = false;
                    }
                }
            }

            // se aplica el giro lateral sobre el eje vertical propio
            if (Mathf.Abs(giroActual) > 0.01f)
            {
                // Rotates about the object's own up axis by the current angle on every frame it is
                // nonzero.
                transform.Rotate(Vector3.up, giroActual, Space.Self);
            }

            usando = false;
        }
    }
}
