/*
 * Moves the player's Rigidbody from keyboard keys and touch swipes for the local player, or for
 * any player while sandbox mode is on; other players get their velocity through SetVelocity. Each
 * Update probes the ground and walls with raycasts sized from NetworkPlayer's box collider and
 * switches kinematic mode and gravity. It then adds horizontal velocity, leans the transform
 * toward the direction of travel and eases it back, starts jumps, and publishes the velocity to
 * NetworkPlayer. A jump sends a network animation, waits out the avatar's jump delay, adds upward
 * velocity, and blocks further jumps until the delay plus half a second has passed. A looping
 * coroutine compares positions to set the walking and running animator flags.
 */
using System.Collections;
using UnityEngine;
using MLAPI;

public class NetworkPlayerInput : MonoBehaviour
{
    [SerializeField]
    private Rigidbody viewerRigidbody = default;

    [SerializeField]
    private float speed = 20.0f;

    [SerializeField]
    private float jumpPower = 8.0f;

    [SerializeField]
    private float horizontalStopDistance = 0.1f;

    [SerializeField]
    private NetworkPlayer networkPlayer;

    [SerializeField]
    private NetworkObject networkObject;

    [SerializeField]
    private AvatarInterface avatar;

    [SerializeField]
    private bool isGrounded;

    /// <summary>
    /// Cleared by BlockJumpingCoroutine for the length of a jump.
    /// </summary>
    private bool isJumpingAllowed = true;
    private bool sandboxEnabled = false;

    /// <summary>
    /// Lean limit in degrees either side of zero yaw; the turn rate is in degrees per second.
    /// </summary>
    private float rotationMax = 50f;
    private float rotationSpeed = 200;

    /// <summary>
    /// Thresholds are in screen pixels, because touch positions are given in pixels.
    /// </summary>
    [SerializeField]
    public float swipeMoveThreshold = 10;
    [SerializeField]
    public float swipeJumpThreshold = 80;
    [SerializeField]
    public float yDistForJump = 0.05f;

    /// <summary>
    /// All touches share these points, so with several fingers the last touch enumerated wins.
    /// </summary>
    private Vector2 fingerCurrent;
    private Vector2 fingerDown;
    private bool swipeUp = false;
    private bool swipeRight = false;
    private bool swipeLeft = false;
    
    public Animator animator;

    Vector3 previousPosition;
    private bool isWalking;
    private Coroutine handleAnimationsCoroutine;

    private void Start(){
        previousPosition = transform.position;
        StartHandleAnimationsCoroutine();
    }

    /// <summary>
    /// The guard stops a second copy of the loop from running.
    /// </summary>
    public void StartHandleAnimationsCoroutine(){
        if(handleAnimationsCoroutine != null){
            return;
        }
        handleAnimationsCoroutine = StartCoroutine(HandleAnimationsCoroutine());
    }

    public void StopHandleAnimationsCoroutine(){
        if(handleAnimationsCoroutine != null){
            StopCoroutine(handleAnimationsCoroutine);
            handleAnimationsCoroutine = null;
        }
    }

    private void Update()
    {
        isGrounded = RaycastHitVertical(Vector3.down);

        // Without sandbox mode the body is kinematic when a remote player is grounded or the
        // animator is hanging. Gravity is on exactly when the body is not kinematic.
        viewerRigidbody.isKinematic = !sandboxEnabled && ((!networkObject.IsLocalPlayer && isGrounded) || (animator != null && animator.GetBool("hanging")));
        viewerRigidbody.useGravity = !viewerRigidbody.isKinematic;

        // Remote players, and a local player with no avatar yet, stop here. A grounded remote
        // player that is still falling has its x velocity zeroed.
        if(!sandboxEnabled && (!networkObject.IsLocalPlayer || networkPlayer.avatar == null)){
            if(!networkObject.IsLocalPlayer && isGrounded && viewerRigidbody.velocity.y < 0){
                StopHorizontalVelocitiy();
            }
            return;
        }

        // Swipe flags are reset each frame and set only on Moved or Ended touch phases, so a
        // finger held still produces no movement.
        bool pushedLeft = false;
        bool pushedRight = false;
        swipeUp = false;
        swipeRight = false;
        swipeLeft = false;

        foreach (Touch touch in Input.touches)
        {
            if (touch.phase == TouchPhase.Began)
            {
                fingerDown = touch.position;
                fingerCurrent = touch.position;
            }

            if (touch.phase == TouchPhase.Moved)
            {
                fingerCurrent = touch.position;
                CheckSwipe();
            }

            if (touch.phase == TouchPhase.Ended)
            {
                fingerCurrent = touch.position;
                CheckSwipe();
            }
        }

        if (Input.GetKey(KeyCode.LeftArrow) || Input.GetKey(KeyCode.A) || swipeLeft)
        {
            if(!RaycastHitHorizontal(Vector3.left))
            {
                // Per-frame change is speed·dt·(1 grounded, 0.8 airborne). For example, 20·(1/60)
                // gives about 0.33 on the ground and 0.27 in the air.
                viewerRigidbody.velocity -= Vector3.right * speed * Time.deltaTime * (isGrounded ? 1f : 0.8f);
                transform.localEulerAngles += Vector3.up * rotationSpeed * Time.deltaTime;
                // Euler angles read back in 0–360, so the check below 180 separates a positive
                // lean from a wrapped negative one before clamping to 50.
                if(transform.localEulerAngles.y > rotationMax && transform.localEulerAngles.y < 180)
                {
                    transform.localEulerAngles = new Vector3(transform.localEulerAngles.x, rotationMax, transform.localEulerAngles.z);
                }
                
                pushedLeft = true;
            }
        }

        if (Input.GetKey(KeyCode.RightArrow) || Input.GetKey(KeyCode.D) || swipeRight)
        {
            if(!RaycastHitHorizontal(Vector3.right))
            {
                viewerRigidbody.velocity += Vector3.right * speed * Time.deltaTime * (isGrounded ? 1f : 0.8f);
                transform.localEulerAngles -= Vector3.up * rotationSpeed * Time.deltaTime;
                if(transform.localEulerAngles.y < 0){
                    transform.localEulerAngles += Vector3.up * 360;
                }
                // Turning right clamps the lean at 360−50 = 310.
                if(transform.localEulerAngles.y > 180 && transform.localEulerAngles.y < 360-rotationMax)
                {
                    transform.localEulerAngles = new Vector3(transform.localEulerAngles.x, 360-rotationMax, transform.localEulerAngles.z);
                }

                pushedRight = true;
            }
        }

        // With no input, yaw eases back toward zero at full rate on the ground and 0.2 of it in
        // the air. For example, y=1.67 minus a 3.33 step reads back as about 358.3, which is above
        // 180, so it snaps to 0.
        if(!pushedLeft && !pushedRight)
        {
            if(transform.localEulerAngles.y > 0 && transform.localEulerAngles.y < 180)
            {
                transform.localEulerAngles -= Vector3.up * rotationSpeed * Time.deltaTime * (isGrounded ? 1f : 0.2f);
                if(transform.localEulerAngles.y > 180)
                {
                    transform.localEulerAngles = new Vector3(transform.localEulerAngles.x, 0, transform.localEulerAngles.z);
                }
            }

            if(transform.localEulerAngles.y > 180)
            {
                transform.localEulerAngles += Vector3.up * rotationSpeed * Time.deltaTime * (isGrounded ? 1f : 0.2f);
                if(transform.localEulerAngles.y > 360)
                {
                    transform.localEulerAngles = new Vector3(transform.localEulerAngles.x, 0, transform.localEulerAngles.z);
                }
            }
        }

        // GetKeyDown fires only on the press frame, and a jump needs ground contact plus the block
        // to be cleared.
        if(isGrounded && isJumpingAllowed){
            if (Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.UpArrow) || Input.GetKeyDown(KeyCode.W) || swipeUp)
            {
                Jump();
            }
        }

        if(networkPlayer.boxCollider){
            // Keeps the collider holder unrotated in world space so that the lean does not tilt
            // the collision box.
            networkPlayer.boxCollider.transform.eulerAngles = Vector3.zero;
        }

        // Drift below 0.001 on x is snapped to zero before the velocity is published.
        if(Mathf.Abs(viewerRigidbody.velocity.x) < 0.001f){
            StopHorizontalVelocitiy();
        }

        networkPlayer.SetVelocity(viewerRigidbody.velocity);
    }

    /// <summary>
    /// Returns true (blocked) while there is no collider. For a positive extent e (half height
    /// minus the stop distance), it casts rays at heights −e, 0 and +e. Each ray is half the width
    /// plus the stop distance long.
    /// </summary>
    private bool RaycastHitHorizontal(Vector3 direction)
    {
        if(networkPlayer.boxCollider == null){
            return true;
        }
        float boundsExtentsHorizontal = networkPlayer.boxCollider.transform.localScale.y * networkPlayer.boxCollider.size.y / 2 - horizontalStopDistance;
        float distance = networkPlayer.boxCollider.transform.localScale.x * networkPlayer.boxCollider.size.x / 2 + horizontalStopDistance;
        Vector3 center = transform.position + Vector3.Scale(networkPlayer.boxCollider.transform.localScale, networkPlayer.boxCollider.center);
        for (float upOffsetForward = -boundsExtentsHorizontal; upOffsetForward <= boundsExtentsHorizontal; upOffsetForward += boundsExtentsHorizontal) 
        {
            if (Physics.Raycast(center + Vector3.down * upOffsetForward, direction, distance))
            {
                StopHorizontalVelocitiy();
                float fixedX;
                // On a hit, x is rounded to 0.01 away from the wall: x=1.234 becomes 1.24 when
                // blocked on the left and 1.23 when blocked on the right.
                if(Vector3.left.Equals(direction)){
                    fixedX = Mathf.Ceil(transform.position.x * 100) / 100;
                }else{
                    fixedX = Mathf.Floor(transform.position.x * 100) / 100;
                }
                transform.position = new Vector3(fixedX, transform.position.y, transform.position.z);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Counts as grounded while there is no collider. It casts down at x offsets −w, 0 and +w,
    /// where w is half the box width; each ray reaches 0.1 past half the box height.
    /// </summary>
    private bool RaycastHitVertical(Vector3 direction)
    {
        if(networkPlayer.boxCollider == null){
            return true;
        }

        Vector3 boundsExtentsVertical = networkPlayer.boxCollider.transform.localScale.x * networkPlayer.boxCollider.size.x / 2 * Vector3.one;
        float distance = networkPlayer.boxCollider.transform.localScale.y * networkPlayer.boxCollider.size.y / 2 + 0.1f;
        Vector3 center = transform.position + Vector3.Scale(networkPlayer.boxCollider.transform.localScale, networkPlayer.boxCollider.center);
        for (float upOffsetForward = -boundsExtentsVertical.x; upOffsetForward <= boundsExtentsVertical.x; upOffsetForward += boundsExtentsVertical.x) 
        {
            if (Physics.Raycast(center + Vector3.left * upOffsetForward, direction, distance))
            {
                return true;
            }
        }
        return false;
    }

    private void StopHorizontalVelocitiy()
    {
        viewerRigidbody.velocity = new Vector3(0, viewerRigidbody.velocity.y, viewerRigidbody.velocity.z);
    }

    /// <summary>
    /// The wait is the avatar's delay plus 0.5 s. Sending NONE afterward also clears the hanging
    /// flag through SetAnimation.
    /// </summary>
    private IEnumerator BlockJumpingCoroutine(float delay){
        isJumpingAllowed = false;
        yield return new WaitForSeconds(delay + 0.5f);
        isJumpingAllowed = true;
        networkPlayer.SetAnimation((uint)AnimationType.NONE);
    }

    /// <summary>
    /// Up and sideways can both be set by one check. For example, a press at (100,100) and a
    /// current point of (130,200) gives both up and right. A right swipe returns early.
    /// </summary>
    void CheckSwipe()
    {
        float horizontalValMove = HorizontalValMove();
        if(VerticalMove() > swipeJumpThreshold){
            if (fingerCurrent.y - fingerDown.y > 0) //up swipe
            {
                swipeUp = true;
            }
        }
        if (horizontalValMove > swipeMoveThreshold)
        {
            if (fingerCurrent.x - fingerDown.x > 0) //Right swipe
            {
                swipeRight = true;
                return;
            }
            if (fingerCurrent.x - fingerDown.x < 0) //Left swipe
            {
                swipeLeft = true;
            }
        }
    }

    float VerticalMove()
    {
        return Mathf.Abs(fingerCurrent.y - fingerDown.y);
    }

    float HorizontalValMove()
    {
        return Mathf.Abs(fingerCurrent.x - fingerDown.x);
    }

    /// <summary>
    /// The loop ticks every 0.05 s but evaluates only on every other tick. previousPosition is
    /// updated on every tick, so walking means x changed within the last 0.05 s.
    /// </summary>
    private IEnumerator HandleAnimationsCoroutine(){
        yield return 0;
        bool alternate = true;
        while(true){
            if(animator != null & alternate){
                if(isGrounded && !animator.GetBool("hanging")){
                    isWalking = previousPosition.x != transform.position.x;
                    if(!isWalking){
                        if(animator.GetBool("walking")){
                            animator.SetBool("walking", false);
                            animator.SetBool("running", false);
                        }
                    }else{
                        if(!animator.GetBool("walking")){
                            animator.SetBool("walking", true);
                            animator.SetBool("running", true);
                        }
                    }
                }else{
                    animator.SetBool("walking", false);
                    animator.SetBool("running", false);
                }
            }

            previousPosition = transform.position;
            alternate = !alternate;
            yield return new WaitForSeconds(0.05f);
        }
    }

    public void SetVelocity(Vector3 velocity){
        Debug.Log("NetworkPlayerInput: SetVelocity: " + velocity + " for " + name);
        // Overwrites the whole velocity, including the vertical part.
        viewerRigidbody.velocity = velocity;
    }

    /// <summary>
    /// JUMP only plays the avatar's jump with no impulse; HANG and NONE toggle the hanging flag
    /// that Update uses for kinematic mode. Any other value is ignored.
    /// </summary>
    public void SetAnimation(uint animationClip){
        switch((AnimationType)animationClip){
            case AnimationType.JUMP:
                if(avatar != null){
                    avatar.Jump();
                }
                break;
            case AnimationType.HANG:
                if(animator != null){
                    animator.SetBool("hanging", true);
                }
                break;
            case AnimationType.NONE:
                if(animator != null){
                    animator.SetBool("hanging", false);
                }
                break;
        }
    }

    public void SetSandboxEnabled(bool enabled){
        sandboxEnabled = enabled;
    }

    public void SetAnimator(Animator animator){
        this.animator = animator;
    }

    public void SetAvatar(AvatarInterface avatar){
        this.avatar = avatar;
    }

    [ContextMenu("Jump")]
    public void Jump(){
        if(avatar == null){
            return;
        }

        networkPlayer.SetAnimation((uint)AnimationType.JUMP);
        
        float delay = avatar.Jump();
        StartCoroutine(BlockJumpingCoroutine(delay));
        if(delay <= 0){
            JumpDelayed(0);
        }else{
            JumpDelayed(delay);
        }
    }

    private void JumpDelayed(float delayedBy, string jumpCommand = null) {
        StartCoroutine(JumpDelayedCoroutine(delayedBy, jumpCommand));
    }

    private float JumpWithDirection(string jumpCommand) {
        // A null or unknown command gives no sideways part. A non-VRM avatar gains up·8 (+8 on y
        // with an upright transform); a VRM avatar gains 0.55·8 = 4.4.
        Vector3 directionForce = ("left".Equals(jumpCommand) ? transform.right * -1 : "right".Equals(jumpCommand) ? transform.right : Vector3.zero) * 0.5f;
        Vector3 jumpForce = (AvatarType.VRM.Equals(avatar.avatarType) ? 0.55f : 1f) * transform.up;
        viewerRigidbody.velocity += (directionForce + jumpForce) * jumpPower;
        return directionForce.x;
    }

    private IEnumerator JumpDelayedCoroutine(float delayedBy, string jumpCommand = null){
        yield return new WaitForSeconds(delayedBy);
        float directionDepedency = JumpWithDirection(jumpCommand);
        if(directionDepedency != 0){
            // Yaw swings as a sine of the remaining time scaled by the returned x component, over
            // 1 s for VRM and 1.8 s otherwise, then resets to zero.
            float rotateDuration = AvatarType.VRM.Equals(avatar.avatarType) ? 1f : 1.8f;
            float fact = 2 * Mathf.PI / rotateDuration;
            while(rotateDuration > 0){
                rotateDuration -= Time.deltaTime;
                transform.eulerAngles = new Vector3(0, Mathf.Sin(-directionDepedency * rotateDuration * fact) * 90, 0);
                yield return 0;
            }
            transform.eulerAngles = new Vector3(0, 0, 0);
        }
    }
}
