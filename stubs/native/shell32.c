/* Stand-in for shell32.dll's SHChangeNotify (Mono on Linux has no Windows shell to tell). */
void SHChangeNotify(int event_id, unsigned flags, const void *item1, const void *item2) { }
