/* Stand-in for libusb-1.0: placeholder until the emulated watch is written. */
int libusb_init(void **context) { *context = 0; return -99; }
void libusb_exit(void *context) { (void)context; }
