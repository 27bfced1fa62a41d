/*
 * Stand-in for shell32's SHChangeNotify under Mono on Linux: the notice is meant for Explorer,
 * which is not here, so there is no one to tell. shell32.dll.config maps shell32 to this library.
 */
void SHChangeNotify(int eventId, unsigned int flags, const void *item1, const void *item2)
{
    (void)eventId;
    (void)flags;
    (void)item1;
    (void)item2;
}
